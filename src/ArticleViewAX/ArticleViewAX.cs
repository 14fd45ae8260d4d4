/*
 * Declares delegate types whose parameter lists match the IObjAVEvents methods one for one, so
 * .NET handlers for article link, email, print, listen and zoom notifications can be typed
 * directly.
 */
using System.Windows.Forms;


namespace ArticleViewAX
{
    public delegate void OnLinkArticleDelegate(string artID, string issueID, int iPage, int iArticle, int res);

    public delegate void OnEmailArticleDelegate(string artID, string issueID, int iPage, int iArticle, string postData);

    public delegate void OnPrintArticleDelegate(string artID, string issueID, int iPage, int iArticle);

    public delegate void OnListenArticleDelegate(string artID, string issueID, int iPage, int iArticle);

    public delegate void OnZoomArticleDelegate(string artID, string issueID, int iPage, int iArticle, int zoom);

}
