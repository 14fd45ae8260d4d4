/*
 * Declares the COM-visible interface a host uses to drive the article viewer. Through it the host
 * sets the article's text fields, identifiers, page and article numbers, link range, mail data,
 * page names and image rectangles with their streams, calls the show, print and mail operations,
 * and reads or changes zoom and page state. The fixed Guid keeps the interface identity stable for
 * COM clients that bind to it.
 */
using System;
using System.Runtime.InteropServices;

namespace ArticleViewAX
{
    [ComVisible(true)]
    [Guid("0645BE5D-09F7-4065-9D12-75BF3C7C579B")]
    public interface IComCallerOAVInterface
    {
        /// <summary>
        /// ShowAV and PreInitAV report their status as int values marked as HRESULT, while PrintAV
        /// and MailAV return nothing.
        /// </summary>
        int /*HRESULT*/ ShowAV(); 

        int /*HRESULT*/ PreInitAV();

        void PrintAV(); 

        void MailAV();

        int NPage
        {
            get;
            set;
        }

        int NArticle
        {
            get;
            set;
        }

        string Title
        {
            get;
            set;
        }

        string Caption
        {
            get;
            set;
        }

        string ArtText
        {
            get;
            set;
        }

        string Subtitle
        {
            get;
            set;
        }

        string Subsection
        {
            get;
            set;
        }

        string Byline
        {
            get;
            set;
        }

        string Copyright
        {
            get;
            set;
        }

        string Annotation
        {
            get;
            set;
        }

        string ContentDir
        {
            get;
            set;
        }

        string TitleMagazine
        {
            get;
            set;
        }
        
        string ArtID
        {
            get;
            set;
        }
        string IssueID
        {
            get;
            set;
        }
        string PDNPath
        {
            get;
            set;
        }
        int UILangID
        {
            get;
            set;
        }
        string LangNewspaper
        {
            get;
            set;
        }

        void SetLink(int lFP, int lTP, int lFA, int lTA);

        void SetMailData(string aprintTitle, string amailtoSubj, string auser); 

        /// <summary>
        /// Image data arrives as COM IStream objects instead of byte arrays, so a native host can
        /// hand over its streams without copying them into managed buffers first.
        /// </summary>
        void SetRectangles(int[] aimgRects, System.Runtime.InteropServices.ComTypes.IStream[] aimgSrc, string[] aimgBylines, string[] aimgTexts, int[] aparagrRects); 

        void SetPageNames(string[] apageNames);

        void SetTitleRect(Int32 left, Int32 top, Int32 width, Int32 height);

        /// <summary>
        /// SetAVZoom and GetAVZoom form a setter and getter pair for a single Int32 zoom value.
        /// </summary>
        void SetAVZoom(Int32 zoom);

        Int32 GetAVZoom();

        Int32 GetAVPagesCount();

        Int32 GetAVPageNumber();

        /// <summary>
        /// Takes a single IStream, in the same form as the image sources passed to SetRectangles.
        /// </summary>
        void UpdateImage(Int32 id, System.Runtime.InteropServices.ComTypes.IStream strm);
        // обновляет изображение по его id
    }
}
