/*
 * Declares a dual COM interface of article callbacks for link, email, print, listen and zoom. Each
 * callback carries the article ID, issue ID, page and article number, and some add an
 * event-specific value.
 */
using System;
using System.Runtime.InteropServices;

namespace ArticleViewAX
{
    [ComVisible(true)]
    [Guid("1064D708-C031-428d-8272-4F0009F6D539")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IObjAVEvents
    {
        void OnLinkArticle(string artID, string issueID, int iPage, int iArticle, int res);

        void OnEmailArticle(string artID, string issueID, int iPage, int iArticle, string postData);

        void OnPrintArticle(string artID, string issueID, int iPage, int iArticle);

        void OnListenArticle(string artID, string issueID, int iPage, int iArticle); 

        void OnZoomArticle(string artID, string issueID, int iPage, int iArticle, int zoom);
    }
}
