/*
 * Wraps the WPF ArticleViewWindowControl in a Windows Forms UserControl exposed to COM, so that a
 * native host can fill in article data and show it. The host sets properties and calls
 * SetRectangles, SetPageNames, SetLink, SetMailData and SetTitleRect, which only store values on
 * this object. ShowAV then resets the view, pushes every stored value into it and rebuilds it with
 * UpdateAVDocument, while PreInitAV pushes empty values instead. Zoom, print and mail calls are
 * forwarded to the view. The view's zoom event comes back as a COM event, and its link event as a
 * posted window message. Images can later be replaced by id through UpdateImage, which first reads
 * the COM stream into memory.
 */
namespace ArticleViewAX {
   using System;
   using ArticleView;
   using System.Windows.Media;
   using Media = System.Windows.Media;
   using System.Runtime.InteropServices;
   using System.Diagnostics;
   using System.Collections.ObjectModel;
   using System.Drawing;
   using System.Windows.Forms;
   using System.Windows.Interop;
   using System.Windows.Forms.Integration;
   using System.ComponentModel;
   using System.Windows;
   using System.Runtime.InteropServices.ComTypes;
   using System.Windows.Media.Imaging;

   [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("0D1139EF-068C-4663-8EE7-30F5A6A28C52"), ComSourceInterfaces(typeof(IObjAVEvents)), CLSCompliant(false)]
   public class ArticleViewAXObj : UserControl, IComCallerOAVInterface {
      /// <summary>
      /// WPF view placed in host; created in InitializeComponent and disposed in Cleanup.
      /// </summary>
      private ArticleViewWindowControl m_av;
      private ElementHost host;

      /// <summary>
      /// Set only after PreInitAV finishes without an exception; ShowAV does not check it.
      /// </summary>
      [ComVisible(false)]
      public bool flInitAV;
      /// <summary>
      /// Backing fields for the COM properties below. They are held here until ShowAV copies them
      /// into the view, and m_artID, m_issueID, m_nPage and m_nArticle also tag each zoom event.
      /// </summary>
      int m_nPage;
      int m_nArticle;
      string m_title;
      string m_caption;
      string m_artText;
      string m_subtitle;
      string m_subsection;
      string m_byline;
      string m_copyright;
      string m_annotation;
      string m_contentDir;
      string m_titleMagazine;
      string m_artID;
      string m_issueID;
      string m_PDNPath;
      int m_UILangID;
      string m_LangNewspaper;

      /// <summary>
      /// Four link values set by SetLink and passed to the view by ShowAV in the same order;
      /// PreInitAV sends zeros instead.
      /// </summary>
      [ComVisible(false)]
      public int linkFP;
      [ComVisible(false)]
      public int linkTP;
      [ComVisible(false)]
      public int linkFA;
      [ComVisible(false)]
      public int linkTA;

      /// <summary>
      /// Strings set by SetMailData and handed to the view's SetMailData by ShowAV.
      /// </summary>
      [ComVisible(false)]
      public String PrintTitle;
      [ComVisible(false)]
      public String MailtoSubj;
      [ComVisible(false)]
      public String User;

      /// <summary>
      /// All collections are created in the constructor and refilled in place by the Set methods,
      /// so they are not null after construction.
      /// </summary>
      [ComVisible(false)]
      public Collection<string> PageNames;

      /// <summary>
      /// ImgSrc gets exactly one entry per rectangle in ImgRects, while ImgBylines and ImgTexts
      /// keep whatever counts the host passed.
      /// </summary>
      [ComVisible(false)]
      public Collection<Rect> ImgRects;
      [ComVisible(false)]
      public Collection<BitmapSource> ImgSrc;
      [ComVisible(false)]
      public Collection<string> ImgBylines;
      [ComVisible(false)]
      public Collection<string> ImgTexts;
      [ComVisible(false)]
      public Collection<Rect> ParagrRects;
      /// <summary>
      /// Holds a boxed System.Drawing.Rectangle once SetTitleRect has run. It is null before that
      /// and is handed to the view's SetTitle as is.
      /// </summary>
      [ComVisible(false)]
      public ValueType rectTitle;

      /// <summary>
      /// Win32 imports used by OnLinkArticle_Fire to find the target window by title and post a
      /// message to it.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "FindWindow")]
      public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);
      [DllImport("user32.dll", EntryPoint = "PostMessage")]
      public static extern int PostMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);


      #region Conditional "AlvaLin_OAV_new"

      /// <summary>
      /// These accessors store values without checking them; nothing reaches the view until ShowAV.
      /// </summary>
      public virtual int NPage {
         get {
            return m_nPage;
         }
         set {
            m_nPage = value;
         }
      }

      public virtual int NArticle {
         get {
            return m_nArticle;
         }
         set {
            m_nArticle = value;
         }
      }

      public virtual string Title {
         get {
            return m_title;
         }
         set {
            m_title = value;
         }
      }

      public virtual string Caption {
         get {
            return m_caption;
         }
         set {
            m_caption = value;
         }
      }

      public virtual string ArtText {
         get {
            return m_artText;
         }
         set {
            m_artText = value;
         }
      }

      public virtual string Subtitle {
         get {
            return m_subtitle;
         }
         set {
            m_subtitle = value;
         }
      }

      public virtual string Subsection {
         get {
            return m_subsection;
         }
         set {
            m_subsection = value;
         }
      }

      public virtual string Byline {
         get {
            return m_byline;
         }
         set {
            m_byline = value;
         }
      }

      public virtual string Copyright {
         get {
            return m_copyright;
         }
         set {
            m_copyright = value;
         }
      }

      public virtual string Annotation {
         get {
            return m_annotation;
         }
         set {
            m_annotation = value;
         }
      }

      public virtual string ContentDir {
         get {
            return m_contentDir;
         }
         set {
            m_contentDir = value;
         }
      }

      public virtual string TitleMagazine {
         get {
            return m_titleMagazine;
         }
         set {
            m_titleMagazine = value;
         }
      }

      public virtual string ArtID {
         get {
            return m_artID;
         }
         set {
            m_artID = value;
         }
      }

      public virtual string IssueID {
         get {
            return m_issueID;
         }
         set {
            m_issueID = value;
         }
      }

      public virtual string PDNPath {
         get {
            return m_PDNPath;
         }
         set {
            m_PDNPath = value;
         }
      }

      public virtual int UILangID {
         get {
            return m_UILangID;
         }
         set {
            m_UILangID = value;
         }
      }

      public virtual string LangNewspaper {
         get {
            return m_LangNewspaper;
         }
         set {
            m_LangNewspaper = value;
         }
      }
      #endregion

      public ArticleViewAXObj() : base() {
         // If InitializeComponent throws, the flag stays false and the control is disposed before
         // the exception leaves the constructor.
         bool fSucceeded = false;
         try {
            this.flInitAV = false;

            PageNames = new Collection<string>();

            ImgRects    = new Collection<Rect>();
            ImgSrc      = new Collection<BitmapSource>();
            ImgBylines  = new Collection<string>();
            ImgTexts    = new Collection<string>();
            ParagrRects = new Collection<Rect>();

            this.InitializeComponent();
            fSucceeded = true;
         } finally {
            if (!fSucceeded)
               base.Dispose(true);
         }
      }

      /// <summary>
      /// Returns 0 whether or not it succeeds; an exception is shown in a message box instead of
      /// reaching the COM caller. The view is reset first, and UpdateAVDocument comes last so the
      /// document is rebuilt from the values just set.
      /// </summary>
      public virtual int ShowAV() {
         try {
            m_av.ResetAVDocument();
			m_av.SetMailData(PrintTitle, MailtoSubj, User);
			m_av.SetNPage(NPage);
         m_av.SetPDNPath(PDNPath);
         m_av.SetPageNames(PageNames);
         m_av.SetLink(linkFP, linkTP, linkFA, linkTA);

         m_av.SetRectangles(ImgRects,ImgSrc,ImgBylines,ImgTexts,ParagrRects);

            m_av.SetTitleMagazine(TitleMagazine);
            m_av.SetContentDir(ContentDir);
            m_av.SetArtid(ArtID, IssueID);
            m_av.SetCaption(Caption);
            // rectTitle is passed as stored, so it is null if SetTitleRect was never called.
            m_av.SetTitle(Title, rectTitle);
            m_av.SetArtText(ArtText);
            m_av.SetSubtitle(Subtitle);
            m_av.SetSubsection(Subsection);
            m_av.SetByline(Byline);
            m_av.SetCopyright(Copyright);
            m_av.SetAnnotation(Annotation);

            m_av.UpdateAVDocument();
         } catch (Exception e) {
            System.Windows.MessageBox.Show(e.Message, "ArticleView");
         }

         return 0;
      }

      /// <summary>
      /// Builds an empty document so that the view exists before real content arrives; only
      /// ContentDir is taken from the stored properties. It returns 0 on failure as well, in which
      /// case flInitAV stays false.
      /// </summary>
      public virtual int PreInitAV() {
         try
         {
         m_av.ResetAVDocument();
         m_av.SetRectangles(new Collection<Rect>(),new Collection<BitmapSource>(),new Collection<string>(),new Collection<string>(),new Collection<Rect>());
         m_av.SetLink(0,0,0,0);
            m_av.SetTitleMagazine("");
            m_av.SetContentDir(ContentDir);
            m_av.SetArtid("", "");
            m_av.SetCaption("");
            m_av.SetTitle("", null);
            m_av.SetArtText("");
            m_av.SetSubtitle("");
            m_av.SetSubsection("");
            m_av.SetByline("");
            m_av.SetCopyright("");
            m_av.SetAnnotation("");

            m_av.UpdateAVDocument();
            this.flInitAV = true;
         } catch (Exception e) {
            System.Windows.MessageBox.Show(e.Message, "ArticleView");
         }

         return 0;
      }

      public virtual void SetLink(int lFP, int lTP, int lFA, int lTA) {
         this.linkFP = lFP;
         this.linkTP = lTP;
         this.linkFA = lFA;
         this.linkTA = lTA;
      }

      public virtual void SetMailData(String aprintTitle, String amailtoSubj, String auser) {
         this.PrintTitle = aprintTitle;
         this.MailtoSubj = amailtoSubj;
         this.User = auser;
      }

      public virtual void SetRectangles(int[] aimgRects,/* stream is a C++ IStream interface */IStream[] aimgSrc,string[] aimgBylines,string[] aimgTexts,int[] aparagrRects)
		{
         int n;

         ImgRects.Clear();

         // Rectangle arrays are flat groups of four ints read as x, y, width and height, so the
         // length must be a multiple of four. For example, {10,20,100,50, 0,0,30,30} gives
         // (10,20,100,50) and (0,0,30,30).
         for (n = 0; n < aimgRects.Length; n += 4) {
            Rect r = new Rect(aimgRects[n], aimgRects[n + 1], aimgRects[n + 2], aimgRects[n + 3]);
            ImgRects.Add(r);
         }


         // One bitmap per image rectangle, null where the host passed no stream: UpdateImage may
         // fill it later.
         ImgSrc.Clear();

         // The count comes from ImgRects, not from aimgSrc: with 3 rectangles and 2 streams the
         // third bitmap is null, and any extra streams are ignored.
         for (n = 0; n < ImgRects.Count; n++)
            ImgSrc.Add(n < aimgSrc.Length && aimgSrc[n] != null ? ArticleViewWindowControl.GetBitmap(ReadStream(aimgSrc[n])) : null);

         ImgBylines.Clear();

         for (n = 0; n < aimgBylines.Length; n++)
            ImgBylines.Add(aimgBylines[n]);

         ImgTexts.Clear();

         for (n = 0; n < aimgTexts.Length; n++)
            ImgTexts.Add(aimgTexts[n]);

         ParagrRects.Clear();

         for (n = 0; n < aparagrRects.Length; n += 4) {
            Rect r = new Rect(aparagrRects[n], aparagrRects[n + 1], aparagrRects[n + 2], aparagrRects[n + 3]);
            ParagrRects.Add(r);
         }
      }

      /// <summary>
      /// Keeps the title's rectangle, in the host's pixels, for the view's SetTitle.
      /// </summary>
      public virtual void SetTitleRect(int left, int top, int width, int height) {
         // left, top, width and height become the Rectangle's X, Y, Width and Height.
         this.rectTitle = new System.Drawing.Rectangle(left, top, width, height);
      }

      /// <summary>
      /// Replaces the bitmap of image id with the one in the stream.
      /// </summary>
      public virtual void UpdateImage(int id, IStream strm) {
         // The view receives a MemoryStream copy, not the COM stream itself.
         m_av.UpdateImage(id, ReadStream(strm));
      }

      /// <summary>
      /// Reads a COM stream from its start into a MemoryStream.
      /// </summary>
      private static unsafe System.IO.MemoryStream ReadStream(IStream strm) {
         // Copies in 64 KiB chunks until Read reports zero bytes; a 150000-byte stream takes reads
         // of 65536, 65536, 18928 and a final 0.
         System.IO.MemoryStream mems = new System.IO.MemoryStream();
         byte[] buf = new byte[65536];
         int nRead;

         // Seeking to offset 0 from the start makes the copy cover the whole stream, whatever its
         // current position.
         strm.Seek(0, 0 /* STREAM_SEEK_SET */, IntPtr.Zero);
         do {
            // The address of nRead is passed as the bytes-read pointer, which is why the method is
            // unsafe.
            strm.Read(buf, buf.Length, (IntPtr)(&nRead));
            mems.Write(buf, 0, nRead);
         } while (nRead > 0);

         return mems;
      }

		/// <summary>
		/// Replaces the stored names with a copy of the array; ShowAV later hands them to the view.
		/// </summary>
		public virtual void SetPageNames(string[] apageNames) {
         int n;

         this.PageNames.Clear();

         for (n = 0; n < apageNames.Length; n++)
            this.PageNames.Add(apageNames[n]);
      }
      #region Zoom wrap methods
      /// <summary>
      /// Pass-throughs to the view; nothing is stored on this object.
      /// </summary>
      public virtual void SetAVZoom(int zoom) {
         m_av.SetAVZoom(zoom);
      }

      public virtual int GetAVZoom() {
         return m_av.GetAVZoom();
      }

      public virtual int GetAVPagesCount() {
         return m_av.GetAVPagesCount();
      }
      public virtual int GetAVPageNumber() {
         return m_av.GetAVPageNumber();
      }
      #endregion

      public virtual void PrintAV() {
         m_av.PrintAV();
      }

      public virtual void MailAV() {
         m_av.MailAV();
      }

      /// <summary> event handler </summary>
      public event OnLinkArticleDelegate OnLinkArticle;

      /// <summary> event handler rise function </summary>
      protected void raise_OnLinkArticle(string artID, string issueID, int iPage, int iArticle, int res) {
         // The delegate is copied to a local before the null check, so a handler removed between
         // the check and the call cannot cause a null invocation.
         OnLinkArticleDelegate del = this.OnLinkArticle;
         if (del != null) del(artID, issueID, iPage, iArticle, res);
      }

      /// <summary> event handler </summary>
      public event OnEmailArticleDelegate OnEmailArticle;

      /// <summary> event handler rise function </summary>
      protected void raise_OnEmailArticle(string artID, string issueID, int iPage, int iArticle, string postData) {
         OnEmailArticleDelegate del = this.OnEmailArticle;
         if (del != null) del(artID, issueID, iPage, iArticle, postData);
      }


      /// <summary> event handler </summary>
      public event OnPrintArticleDelegate OnPrintArticle;

      /// <summary> event handler rise function </summary>
      protected void raise_OnPrintArticle(string artID, string issueID, int iPage, int iArticle) {
         OnPrintArticleDelegate del = this.OnPrintArticle;
         if (del != null) del(artID, issueID, iPage, iArticle);
      }


      /// <summary> event handler </summary>
      public event OnListenArticleDelegate OnListenArticle;

      /// <summary> event handler rise function </summary>
      protected void raise_OnListenArticle(string artID, string issueID, int iPage, int iArticle) {
         OnListenArticleDelegate del = this.OnListenArticle;
         if (del != null) del(artID, issueID, iPage, iArticle);
      }


      /// <summary> event handler </summary>
      public event OnZoomArticleDelegate OnZoomArticle;

      /// <summary> event handler rise function </summary>
      protected void raise_OnZoomArticle(string artID, string issueID, int iPage, int iArticle, int zoom) {
         OnZoomArticleDelegate del = this.OnZoomArticle;
         if (del != null) del(artID, issueID, iPage, iArticle, zoom);
      }

      /// <summary>
      /// The link is not raised as a COM event; it is posted as WM_USER+100 with wParam 59 to the
      /// top-level window titled "AlvaLin". If no such window exists, FindWindow returns zero and
      /// nothing is delivered.
      /// </summary>
      [ComVisible(false)]
      public void OnLinkArticle_Fire(Object sender, int res) {
         // The sender is ignored, and res is passed unchanged as lParam.
         IntPtr wnd = FindWindow(null, "AlvaLin");
         PostMessage(wnd, 1024 + 100, 59, res);
      }

      [ComVisible(false)]
      public void OnEmailArticle_Fire(string artID, string issueID, int iPage, int iArticle, string postData) {
         raise_OnEmailArticle(artID, issueID, iPage, iArticle, postData);
      }

      /// <summary>
      /// Called when print button is pressed
      /// </summary>
      [ComVisible(false)]
      public void OnPrintArticle_Fire(string artID, string issueID, int iPage, int iArticle) {
         raise_OnPrintArticle(artID, issueID, iPage, iArticle);
      }

      /// <summary>
      /// Called when listen button is pressed
      /// </summary>
      [ComVisible(false)]
      public void OnListenArticle_Fire(string artID, string issueID, int iPage, int iArticle) {
         raise_OnListenArticle(artID, issueID, iPage, iArticle);
      }

      /// <summary>
      /// Called when AV class needs for zoom change
      /// </summary>
      [ComVisible(false)]
      public void OnZoomArticle_Fire(Object sender, int zoom) {
         // Exceptions from COM event sinks are swallowed, so a failing host handler does not
         // propagate back into the view's zoom change.
         try {
            raise_OnZoomArticle(m_artID, m_issueID, m_nPage, m_nArticle, zoom);
         } catch (Exception) {
         }
      }

      #region Component Designer generated code
      /// <summary>
      /// Called only from Dispose(true).
      /// </summary>
      private void Cleanup() {
         m_av.Dispose();
      }

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
         this.host = new ElementHost();
         this.m_av = new ArticleViewWindowControl();

         this.SuspendLayout();

         this.host.Dock = DockStyle.Fill;

         m_av.InitializeComponent();

         m_av.OnAVZoomChanged += new ArticleViewWindowControl.AVZoomChangedEventHandler(OnZoomArticle_Fire);
         m_av.OnAVLinkArticle += new ArticleViewWindowControl.AVLinkArticleEventHandler(OnLinkArticle_Fire);

         this.host.Child = this.m_av;
         this.SizeChanged += new EventHandler(OnSizeChanged);
         this.BackColor = System.Drawing.Color.FromArgb(229, 229, 229);
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = AutoScaleMode.Font;
         this.Controls.Add(this.host);
         this.Name = "ArticleViewAXObj";
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      /// <summary>
      /// Keeps the WPF view the same size as this control, while the ElementHost fills it through
      /// Dock.
      /// </summary>
      void OnSizeChanged(Object sender, EventArgs e) {
         this.m_av.Width = this.Width;
         this.m_av.Height = this.Height;
      }

      [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions] // .NET Framework 4 only
      protected override void Dispose(bool disposing) {
         // Dispose(true) runs Cleanup and then the base disposal even if Cleanup throws; the
         // finalizer path skips Cleanup and disposes only the base.
         if (disposing) {
            try {
               this.Cleanup();
            }
            finally {
               base.Dispose(true);
            }
         } else {
            base.Dispose(false);
         }
      }
      #endregion
   }
}
