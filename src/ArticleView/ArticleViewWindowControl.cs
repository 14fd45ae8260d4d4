/*
 * Shows one magazine article as a paged, column-laid document inside a reader. The host stores
 * each part of the article through the Set methods, which only keep values in fields.
 * InitializeComponent then builds the grid and reader once, and UpdateAVDocument builds a new
 * FlowDocument from those fields each time it is called. ParseTextWithTag turns tagged article
 * text into paragraphs and, after each paragraph, calls InsertImages. InsertImages places image
 * figures whose recorded character position falls inside that paragraph, using the running offset
 * in posParseTag and the per-image flags in the unmanaged imgpos array. Link clicks and zoom
 * changes reach the host through the OnAVLinkArticle and OnAVZoomChanged events as integer codes.
 */
namespace ArticleView {
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Annotations;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Windows.Xps;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Reflection;

/// <summary>
/// Контрол ArticleViewWindow для Document Server.
/// <p>
/// Инициализация
/// <code>
///ArticleViewWindowControl avrw = new ArticleViewWindowControl();
///avrw.OnAVLinkArticle+= new ArticleViewWindowControl.AVLinkArticleEventHandler(OnAVLinkArticle);
///avrw.OnAVZoomChanged+= new ArticleViewWindowControl.AVZoomChangedEventHandler(OnAVZoomChanged);
///avrw.SetContentDir("<content_path>");
///avrw.SetTitle("<title_text>", new System.Drawing.Rectangle(<X>, <Y>, <Width>, <Height>));
///avrw.SetSubtitle("<subtitle_text>");
///avrw.SetArtText("<articletext>");
///avrw.SetByline("<byline_text>");
///avrw.SetAnnotation("<annotation_text>");
///avrw.SetCaption("<caption_text>");
///avrw.SetCopyright("<copyright_text>");
///avrw.SetLink(<idlinkFromPage>, <idlinkToPage>, <idlinkFromArticle>, <idlinkToArticle>);
///avrw.SetNPage(<page_id>);
///avrw.SetArtid("<artid_text>", "<issue_id>");
///avrw.SetPDNPath("<pdns_path>");
///avrw.SetPageNames(<page_names>);
///avrw.SetMailData("<print_title>", "<mailto_subject>", "<user>");
///avrw.SetTitleMagazine("<title_text>");
///avrw.InitializeComponent();
///avrw.SetAVZoom(zoom);
///Grid.SetRow(avrw, 0);
///Grid.SetColumn(avrw, 0);
///myGrid.Children.Add(avrw);
/// </code>
/// </p>
/// <p>
/// Обработки событий
/// <code>
///private void OnAVLinkArticle(object sender, int res) {
///  int idresult = res;
///}
///private void OnAVZoomChanged(object sender, int zoom) {
///   int zoom2 = zoom;
///}
/// </code>
/// </p>
/// <p>
/// Функции, которые можно вызывать
/// <table border="1">
/// <tr><th>Name</th><th>Description</th></tr>
/// <tr><td>AVZoomChanged_Fire()</td><td>Вызывает событие OnAVZoomChanged</td></tr>
/// <tr><td>DefaultFontFamily</td><td>set font family</td></tr>
/// <tr><td>DefaultFontSize</td><td>set font size</td></tr>
/// <tr><td>DefaultFontStyle</td><td>set font style (italic, normal, ...)</td></tr>
/// <tr><td>DefaultFontWeight</td><td>set font weight</td></tr>
/// <tr><td>DefaultForeBrush</td><td>set "fore" color</td></tr>
/// <tr><td>GetAVPageNumber()</td><td>Возвращает текущий номер страницы</td></tr>
/// <tr><td>GetAVPagesCount()</td><td>Возвращает число страниц</td></tr>
/// <tr><td>GetAVZoom()</td><td>Boзвращает текущий уровень изменения размеров текста, в процентах</td></tr>
/// <tr><td>GetResult()</td><td>Возвращает код нажатой ссылки</td></tr>
/// <tr><td>PrintAV()</td><td>Отсылает статью на принтер</td></tr>
/// <tr><td>SetAnnotation(string annotation)</td><td>Устанавливает текст краткого содержания статьи</td></tr>
/// <tr><td>SetArtid(string artid, string issue_id)</td><td>Устанавливает идентификатор статьи и номера</td></tr>
/// <tr><td>SetAVZoom(int zoom)</td><td>Устанавливает текущий уровень масштабирования</td></tr>
/// <tr><td>SetNPage(int npage)</td><td>Устанавливает порядковый номер страницы, на котором находится статья</td></tr>
/// <tr><td>SetPDNPath(string pdn_path)</td><td>Устанавливает пусть к файлу с названиями страниц номера .plt</td></tr>
/// <tr><td>SetTitle(string title, ValueType rc)</td><td>Устанавливает текст заголовка статьи и прямоугольник области, занимаемой заголовком</td></tr>
/// <tr><td>SetTitleMagazine(string title)</td><td>Устанавливает заголовок номера</td></tr>
/// <tr><td>SetArtText(string artText)</td><td>Устанавливает текст статьи</td></tr>
/// <tr><td>SetByline(string byline)</td><td>Устанавливает текст автора(ов) статьи</td></tr>
/// <tr><td>SetCaption(string caption)</td><td>Устанавливает текст подписи к статье</td></tr>
/// <tr><td>SetCopyright(string copyright)</td><td>Устанавливает текст копирайта статьи</td></tr>
/// <tr><td>SetLink(int fromPage, int toPage, int fromArticle, int toArticle)</td><td>Устанавливает данные для возврата к котенту на странице номера</td></tr>
/// <tr><td>SetMailData(string printTitle, string mailtoSubject, string user)</td><td>Устанавливает данные для отсылки полного текста статьи на почту,  printTitle - отсылаемый заголовок, mailtoSubject - Subject почты</td></tr>
/// <tr><td>SetSubsection(string subsection)</td><td>Устанавливает название раздела</td></tr>
/// <tr><td>SetSubtitle(string subtitle)</td><td>Устанавливает текст субзаголовка статьи</td></tr>
/// </table>
/// </p>
///</summary>
public partial class ArticleViewWindowControl :UserControl, IDisposable
{
  /// <summary>
  /// Created by CreateGrid, so it is null until InitializeComponent has run, and every zoom or page
  /// query dereferences it.
  /// </summary>
  public FlowDocumentReader flwdocreader;
  public FlowDocument m_flowdoc;
  public bool flPrinting;
  /// <summary>
  /// Stored here, but no shown member reads or assigns it.
  /// </summary>
  private AVPrintHelper.XpsPrintHelper _printHelper; 
  private ResourceDictionary m_fdresdic;

  private ArticleView.ArticleViewWindowControl.AVZoomChangedEventHandler avZoomChangedHandler;
  private ArticleView.ArticleViewWindowControl.AVLinkArticleEventHandler avLinkArticleHandler;
  private ValueType boundbox;
  private int lengthText;
  /// <summary>
  /// Running character offset into the article text, advanced paragraph by paragraph. A negative
  /// value turns off all image placement in ParseTextWithTag and InsertImages.
  /// </summary>
  private int posParseTag;
  /// <summary>
  /// Offset at the start of the paragraph being parsed; InsertImages places images whose position
  /// lies in the range (posParseTagLast, posParseTag].
  /// </summary>
  private int posParseTagLast;
  private int nCol;
  private int maxColHeight;
  private int maxColWidth;
  private int maxTxtRectWidth;
  private Separator sep1;
  private Separator sep2;
  private Separator sep3;
  private string _contentDir;
  private bool _contentLoaded;
  private string m_title;
  private ValueType m_rctitle;
  private string m_artText;
  private string m_subtitle;
  private string m_subsection;
  private string m_byline;
  private string m_copyright;
  private string m_annotation;
  private string m_caption;
  private string m_artid;
  private string m_issue_id;
  private string m_user;
  private string m_mailtoSubject;
  private string m_printTitle;
  private string m_pdn_path;
  private string m_titlemagazine;
  private int m_page;
  private int idresult;
  private int idlinkFromPage;
  private int idlinkToPage;
  private int idlinkFromArticle;
  private int idlinkToArticle;
  /// <summary>
  /// Its Count bounds the loops over imgpos and m_imgelcol, so all three must hold at least as many
  /// entries as this collection.
  /// </summary>
  private System.Collections.ObjectModel.Collection<Rect> m_imgRects;
  private System.Collections.ObjectModel.Collection<Rect> m_paragrRects;
  private System.Collections.ObjectModel.Collection<string> m_imgBylines;
  private System.Collections.ObjectModel.Collection<string> m_imgTexts;
  private System.Collections.ObjectModel.Collection<string> m_pagenames;
  /// <summary>
  /// Unmanaged per-image placement records. ReleaseResources frees them with Marshal.FreeHGlobal,
  /// so they must come from Marshal.AllocHGlobal; entry j describes image j.
  /// </summary>
  unsafe private ImagePos* imgpos;
  private System.Collections.ObjectModel.Collection<System.Windows.Media.Imaging.BitmapSource> m_imgSrc;
  /// <summary>
  /// Index j matches imgpos[j]; InsertImages stores in elfigx the Figure it created for that image.
  /// </summary>
  private readonly System.Collections.ObjectModel.Collection<ImageElements> m_imgelcol;
  private Grid myGrid;
  private Figure m_figxTitle;
  private FontFamily _defaultFontFamily;
  private FontStyle _defaultFontStyle;
  private double _defaultFontSize;
  private FontWeight _defaultFontWeight;
  private Brush _defaultForeBrush;
  public MemoryStream m_mems;

  //
  // События управлением моделью пользовательского интерфейса.
  //
	
  /// <summary>
  /// Вызывается при изменении размеров схемы документа.
  /// </summary>
  public event ArticleViewWindowControl.AVZoomChangedEventHandler OnAVZoomChanged
  {
    // Synchronized locks the control instance, so concurrent subscribers cannot lose each other's
    // delegate when the combined delegate is rebuilt.
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      avZoomChangedHandler = ((ArticleViewWindowControl.AVZoomChangedEventHandler)(Delegate.Combine(avZoomChangedHandler, value)));
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      avZoomChangedHandler = ((ArticleViewWindowControl.AVZoomChangedEventHandler)(Delegate.Remove(avZoomChangedHandler, value)));
    }
  }
	
  [SpecialName]
  protected void raise_OnAVZoomChanged(object sender, int zoom) {
    // Copying the delegate to a local keeps a remove on another thread, between the null test and
    // the call, from leaving a null to invoke.
    AVZoomChangedEventHandler e = avZoomChangedHandler;
    if (e != null) {
      e(sender, zoom);
    }
  }
	
  /// <summary>
  /// Событие вызывается при нажатии на ссылку на странице или на странице номера.
  /// </summary>
  public event ArticleViewWindowControl.AVLinkArticleEventHandler OnAVLinkArticle
  {
    [MethodImpl(MethodImplOptions.Synchronized)]
    add {
      avLinkArticleHandler = ((ArticleViewWindowControl.AVLinkArticleEventHandler)(Delegate.Combine(avLinkArticleHandler, value)));
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    remove {
      avLinkArticleHandler = ((ArticleViewWindowControl.AVLinkArticleEventHandler)(Delegate.Remove(avLinkArticleHandler, value)));
    }
  }
	
  [SpecialName]
  protected void raise_OnAVLinkArticle(object sender, int res) {
    // Local copy for the same reason as in raise_OnAVZoomChanged.
    AVLinkArticleEventHandler e = avLinkArticleHandler;
    if (e != null) {
      e(sender, res);
    }
  }

  private void SetFontFamily(FontFamily newFont) {
    _defaultFontFamily = newFont;
  }
  private void SetFontStyle(FontStyle newFont) {
    _defaultFontStyle = newFont;
  }
  private void SetFontSize(double newSize) {
    _defaultFontSize = newSize;
  }
  private void SetFontWeight(FontWeight newWeight) {
    _defaultFontWeight=newWeight;
  }
  private void SetForeBrush(Brush newForeBrush) {
    _defaultForeBrush=newForeBrush;
  }

  /// <summary>
  /// Builds a one-cell star-sized grid holding the reader, with the background taken from an
  /// embedded bitmap where available.
  /// </summary>
  private void CreateGrid() {
    System.Drawing.Imaging.BitmapData ImgData = null;
    System.Drawing.Bitmap BmpImg = null;
    BitmapSource BxSrc = null;
    ColumnDefinition mycolumn = null;
    RowDefinition myrow = null;
    ResourceManager resManager=null;
    ImageBrush imgBrush = null;

    myGrid = new Grid();
    myGrid.ShowGridLines = false;

    mycolumn = new ColumnDefinition();
    mycolumn.Width = new GridLength(1, GridUnitType.Star);
    myGrid.ColumnDefinitions.Add(mycolumn);
    myrow = new RowDefinition();
    myrow.Height = new GridLength(1,GridUnitType.Star);
    myGrid.RowDefinitions.Add(myrow);

    try{
      resManager = new ResourceManager("ArticleViewWindow.AVResource",Assembly.GetExecutingAssembly());
      // If the resource is missing, BmpImg is null and reading its Width throws; the catch below
      // then leaves BxSrc null.
      BmpImg = (System.Drawing.Bitmap)resManager.GetObject("sitecover_bg2");

      System.Drawing.Rectangle bxsrc_rect = new System.Drawing.Rectangle(0,0,BmpImg.Width,BmpImg.Height);

      // Locking as Format24bppRgb gives rows stored as blue, green, red bytes, which matches the
      // Bgr24 format passed to BitmapSource.Create.
      ImgData = BmpImg.LockBits(bxsrc_rect,
	System.Drawing.Imaging.ImageLockMode.ReadOnly,
	System.Drawing.Imaging.PixelFormat.Format24bppRgb);

      // Create copies the locked pixels into a new bitmap, which is why the GDI+ bitmap can be
      // unlocked and disposed straight afterwards. Dpi 96 keeps one pixel equal to one
      // device-independent unit.
      BxSrc = BitmapSource.Create(ImgData.Width,
	ImgData.Height,
	96,
	96,
	System.Windows.Media.PixelFormats.Bgr24,
	null,
	ImgData.Scan0,
	ImgData.Stride*ImgData.Height,
	ImgData.Stride
	);       

      // Nulling ImgData after a successful unlock stops the finally block from unlocking a second
      // time.
      BmpImg.UnlockBits(ImgData);
      ImgData=null;
    }catch(Exception){
      // Without the image, the reader gets the page colour below.
    }finally{
      // Unlocks the bitmap if Create failed while it was locked, and frees its GDI+ handle.
      if(ImgData!=null)
        BmpImg.UnlockBits(ImgData);
      if(BmpImg!=null)
        BmpImg.Dispose();
    }

    flwdocreader = new FlowDocumentReaderAV(this);
    flwdocreader.IsScrollViewEnabled = false;
    // The reader's zoom is limited to 60–140 percent and steps by 20, giving 60, 80, 100, 120 and
    // 140.
    flwdocreader.MinZoom = 60;
    flwdocreader.MaxZoom = 140;
    flwdocreader.ZoomIncrement = 20;
    if(BxSrc!=null){
      imgBrush = new ImageBrush();
      imgBrush.ImageSource = BxSrc;
      imgBrush.Stretch = Stretch.Fill;
      flwdocreader.Background = imgBrush;
    }else{
      // If no DefaultForeBrush has been set yet, the background stays null.
      flwdocreader.Background = this._defaultForeBrush;
    }

    flwdocreader.BorderBrush = new SolidColorBrush(Colors.Navy);
    flwdocreader.BorderThickness = new Thickness(0);
    flwdocreader.IsPrintEnabled = true;

    Grid.SetRow(flwdocreader, 0);
    Grid.SetColumn(flwdocreader, 0);

    m_flowdoc = null;
    // Keeps the control wide enough for one column of maxColWidth plus 100 units of margin.
    this.MinWidth = maxColWidth+100;
    this.MinHeight = 200;

    // No document is shown until UpdateAVDocument assigns one.
    flwdocreader.Document = null;

    myGrid.Children.Add(flwdocreader);
  }
	
  /// <summary>
  /// Returns one Paragraph for each non-empty piece of the text between P tags. Uppercase SPAN
  /// elements become runs with a background colour, and images are inserted as each paragraph is
  /// finished.
  /// </summary>
  private System.Collections.ObjectModel.Collection<Paragraph> ParseTextWithTag(string strtag) {
    int poi;
    string strArr;
    int nf;
    Paragraph parg;
    System.Collections.ObjectModel.Collection<Paragraph> colpar;
    int i_strarr;
    int i, j;
    string[] arrStrings=null;


    string[] st1 = new string[2];
    st1[0] = "<P>";
    st1[1] = "<p>";

    colpar = new Collection<Paragraph>();
    poi = 0;

    // RemoveEmptyEntries drops empty pieces, so "<P><P>x" yields only "x". Only the exact forms
    // "<P>" and "<p>" split the text, so a P tag with attributes stays in the text.
    arrStrings = strtag.Split(
      st1
      ,StringSplitOptions.RemoveEmptyEntries);
    // i counts pieces from 1, so it equals arrStrings.Length exactly on the last piece.
    i=1;
    for(i_strarr = 0;i_strarr < arrStrings.Length;i_strarr++){
      strArr=arrStrings[i_strarr];

      posParseTagLast = posParseTag;
      if(posParseTag >= 0){
        // Counts the three characters of the split tag. For "<P>Hello<P>World" starting at 0, the
        // first piece moves the offset 0→3→8 and the second moves it 8→11→16.
        posParseTag += 3;
      }

      poi = 0;
      parg = new Paragraph();
      parg.Margin = new Thickness(0);
      parg.Padding = new Thickness(0);

      // Only uppercase "<SPAN" is found, and each one needs a matching "</SPAN>" later in the same
      // piece.
      nf = strArr.IndexOf("<SPAN",poi);
      while(nf > -1){
        if((nf - poi) > 0){
          parg.Inlines.Add(new System.Windows.Documents.Run(strArr.Substring(poi,nf-poi)));
        }
        poi = nf ;

        Color clr;
        nf = strArr.IndexOf("background-color:#", poi);
        // Only a colour inside this opening tag counts.
        if(nf > -1 && nf < strArr.IndexOf(">", poi)){
          // 18 is the length of "background-color:#", so the next six characters are read as hex.
          // For example, FF8000 gives R=255, G=128 and B=0.
          j=int.Parse(strArr.Substring(nf+18,6), System.Globalization.NumberStyles.AllowHexSpecifier);
          clr = Color.FromRgb((byte)(j >> 16 & 0xFF),
		(byte)(j >> 8  & 0xFF),
		(byte)(j & 0xFF));
        }else{
          // A span with no colour in its opening tag is highlighted in blue.
          clr=Colors.Blue;
        }
        // Skips past the '>' of the opening tag, so the run holds only the span's inner text.
        poi = strArr.IndexOf(">", poi)+1;
        nf = strArr.IndexOf("</SPAN>", poi);
        Run r = new System.Windows.Documents.Run(strArr.Substring(poi, nf - poi));
        r.Background = new SolidColorBrush(clr);
        parg.Inlines.Add(r);
        // 7 is the length of "</SPAN>", so parsing resumes just after the closing tag.
        poi = nf + 7;
        nf = strArr.IndexOf("<SPAN",poi);
      }


      // Text after the last span, or the whole piece when it has no span, becomes a plain run.
      if((strArr.Length - poi) > 0){
        parg.Inlines.Add(new System.Windows.Documents.Run(strArr.Substring(poi,strArr.Length - poi)));
      }
      if(posParseTag >= 0){
        posParseTag += strArr.Length;
      }

      colpar.Add(parg);
      if(posParseTag >= 0){
        // The end-of-text flag is passed as true only for the last piece.
        if(i == arrStrings.Length){
          this.InsertImages(colpar, parg, true);
        }else{
          this.InsertImages(colpar, parg, false);
        }
      }
      i+=1;
    }

    return colpar;
  }

  /// <summary>
  /// Attaches image figures to ownerparg, or wraps them in new paragraphs in acol when ownerparg is
  /// null. An image counts as placed once its pos becomes -1, so no later paragraph inserts it
  /// again.
  /// </summary>
  unsafe private void InsertImages(System.Collections.ObjectModel.Collection<Paragraph> acol, Paragraph ownerparg, [MarshalAs(UnmanagedType.U1)] bool flEndPar) {
    int j;
    Figure figxLink;
    Figure figtop;
    Figure fignTop;
    int wimg;
    Paragraph par;
    Paragraph par1;

    if(posParseTag < 0){
      return;
    }
    // Every figure is one column wide.
    wimg = maxColWidth;
    if(m_imgRects != null){
      for(j = 0; j < m_imgRects.Count; j++){
        // Images marked for a forced push are put at the start of the paragraph whatever their
        // position. This loop runs for every paragraph, but clearing the flag means each such
        // image lands in the first paragraph parsed.
        if(imgpos[j].flChangeParPush!=0){
          par1=GetImage(j, wimg);
          fignTop = new Figure();
          fignTop.Margin=new Thickness(0,10,0,10);
          fignTop.Padding=new Thickness(0);
          fignTop.Width = new FigureLength(wimg);
          fignTop.HorizontalAnchor = FigureHorizontalAnchor.ColumnLeft;
          fignTop.WrapDirection = WrapDirection.Both;
          fignTop.Blocks.Add(par1);
          if(null!=ownerparg){
            ownerparg.Inlines.InsertBefore(ownerparg.Inlines.FirstInline,
              fignTop);
          }else{
            acol.Add(new Paragraph(fignTop));
          }

          imgpos[j].flChangeParPush=0;
          imgpos[j].pos=-1;
          m_imgelcol[j].elfigx=fignTop;
        }

        // Reference images at distance 0, and images with every flag clear, pos 0 and distance 0,
        // are appended at the end of the paragraph. Setting pos to -1 afterwards means the pos==0
        // test cannot match them again.
        if((imgpos[j].flChangeRef!=0 &&
          imgpos[j].distance==0)||
          (imgpos[j].flChangeRef==0 &&
          imgpos[j].flChangeParPush==0 &&
          imgpos[j].flChangeTopPar==0 &&
          imgpos[j].pos==0 && 
          imgpos[j].distance==0))
        {
          par=GetImage(j, wimg);
          figxLink = new Figure();
          figxLink.Margin=new Thickness(0,10,0,10);
          figxLink.Padding=new Thickness(0);
          figxLink.Width = new FigureLength(wimg);
          figxLink.HorizontalAnchor = FigureHorizontalAnchor.ColumnLeft;
          figxLink.HorizontalOffset=0;
          figxLink.VerticalOffset=0;
          figxLink.WrapDirection = WrapDirection.Both;

          figxLink.Blocks.Add(par);
          // This branch appends without the null check used in the other branches, so ownerparg
          // must be non-null here.
          ownerparg.Inlines.Add(figxLink);
          imgpos[j].flChangeRef=0;
          imgpos[j].pos=-1;
          m_imgelcol[j].elfigx=figxLink;
        }
      }

      for(j = 0; j < m_imgRects.Count; j++){
        // Selects images whose text position falls in this paragraph's range. For the range (3,8],
        // pos 5 is selected and pos 9 waits for a later paragraph.
        if((imgpos[j].pos<=posParseTag)&&imgpos[j].pos>posParseTagLast&&(imgpos[j].pos>=0))
        {
          // These cases belong to the first loop's branches, so they are skipped here.
          if(imgpos[j].flChangeParPush!=0 ||
            imgpos[j].flChangeRef!=0 && (imgpos[j].distance==0)){
            continue;
          }
          par = this.GetImage(j, wimg);

          // Top-of-paragraph images are inserted before the first inline and anchored at the
          // paragraph top.
          if(imgpos[j].flChangeTopPar!=0){
            figtop = new Figure();
            figtop.Margin=new Thickness(0,10,0,10);
            figtop.Padding=new Thickness(0);
            figtop.Width = new FigureLength(wimg);
            figtop.HorizontalAnchor = FigureHorizontalAnchor.ColumnLeft;
            figtop.VerticalAnchor = FigureVerticalAnchor.ParagraphTop;
            figtop.HorizontalOffset=0;
            figtop.VerticalOffset=0;

            figtop.WrapDirection = WrapDirection.Both;

            figtop.Blocks.Add(par);
            if(null!=ownerparg){
              ownerparg.Inlines.InsertBefore(ownerparg.Inlines.FirstInline,
                figtop);
            }else{
              acol.Add(new Paragraph(figtop));
            }
            imgpos[j].flChangeTopPar=0;
            imgpos[j].pos=-1;
            m_imgelcol[j].elfigx=figtop;
            continue;
          }

          // Reference images with a positive distance are placed the same way as top images but
          // keep their own branch.
          if(imgpos[j].flChangeRef!=0 && imgpos[j].distance>0){
            figxLink = new Figure();
            figxLink.Margin=new Thickness(0,10,0,10);
            figxLink.Padding=new Thickness(0);
            figxLink.Width = new FigureLength(wimg);
            figxLink.HorizontalAnchor = FigureHorizontalAnchor.ColumnLeft;
            figxLink.VerticalAnchor = FigureVerticalAnchor.ParagraphTop;
            figxLink.HorizontalOffset=0;
            figxLink.VerticalOffset=0;

            figxLink.WrapDirection = WrapDirection.Both;

            figxLink.Blocks.Add(par);
            if(null!=ownerparg){
              ownerparg.Inlines.InsertBefore(ownerparg.Inlines.FirstInline,
                figxLink);
            }else{
              acol.Add(new Paragraph(figxLink));
            }
            imgpos[j].flChangeRef=0;
            imgpos[j].pos=-1;
            m_imgelcol[j].elfigx=figxLink;
            continue;
          }

          // Any other selected image becomes a plain figure at the start of the paragraph.
          Figure figx = new System.Windows.Documents.Figure();
          figx.Margin=new Thickness(0,10,0,10);
          figx.Padding=new Thickness(0);
          figx.Width = new FigureLength(wimg);
          figx.HorizontalAnchor = FigureHorizontalAnchor.ColumnLeft;
          figx.VerticalAnchor = FigureVerticalAnchor.ParagraphTop;
          figx.HorizontalOffset=0;
          figx.VerticalOffset=0;

          figx.WrapDirection = WrapDirection.Both;

          figx.Blocks.Add(par);
          if(null!=ownerparg){
            ownerparg.Inlines.InsertBefore(ownerparg.Inlines.FirstInline,
              figx);
          }else{
            acol.Add(new Paragraph(figx));
          }
          imgpos[j].pos=-1;
          m_imgelcol[j].elfigx=figx;
        }else{
          continue;
        }
      }
    }
  }

  private void OnLinkFromMouseUp(object sender, RoutedEventArgs e)
  {
    // + binds tighter than <<, so the page index plus one goes in the high 16 bits and the article
    // goes in the low bits. For page 2 and article 5: (3 << 16) + 5 = 196613.
    idresult = (idlinkFromPage+1 << 16) + idlinkFromArticle;
    raise_OnAVLinkArticle(this,idresult);
  }

  private void OnLinkToMouseUp(object sender, RoutedEventArgs e)
  {
    idresult = (idlinkToPage+1 << 16) + idlinkToArticle;
    raise_OnAVLinkArticle(this,idresult);
  }

  private void OnShowArtNM(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
    // A fixed code that does not come from the stored link page or article.
    idresult = -286326785;
    raise_OnAVLinkArticle(this,idresult);
  }

  private void AsyncPrintEvent(object printHelper, AVPrintHelper.AsyncPrintEventArgs asyncInformation)
  {
  }

  private void UIEnabled([MarshalAs(UnmanagedType.U1)] bool bPrint, [MarshalAs(UnmanagedType.U1)] bool bCancel)
  {
    this.ApplyTemplate();

  }

  private void OnSizeChanged(object sender, SizeChangedEventArgs e){
    // Passes the new actual size.
    this.ContentChangedSize(e.NewSize.Width,e.NewSize.Height);
  }
  
  /// <summary>
  /// Returns the ratio of 96 to the screen DPI, for the X axis when xory is 1 and the Y axis
  /// otherwise. For example, 120 dpi gives 0.8.
  /// </summary>
  private double GetDpiFactor(int xory){
    // A null window handle gives a Graphics object for the whole screen.
    System.Drawing.Graphics g=System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
    float fy;
    if(xory == 1)
      fy=g.DpiX; 
    else
      fy=g.DpiY; 
    if(g!=null) g.Dispose();

    return 96.0/fy;
  }

  //*******************************public интерфейс*******************************
  public void SetContentDir(string cdir){
    _contentDir = cdir;
  }
  public void SetTitleMagazine(string atitle){
    m_titlemagazine = atitle;
  }
  public void SetTitle(string title, ValueType rc){
    m_rctitle = rc;
    m_title = title;
  }
  public void SetArtText(string artText){
    m_artText = artText;
    // ResetAVDocument sets the length back to 0 before each article.
    lengthText += artText.Length;
  }
  public void SetNPage(int npage){
    m_page = npage;
  }
  public int GetResult(){
    return idresult;
  }
  public void SetSubtitle(string subtitle){
    m_subtitle = subtitle;
  }
  public void SetSubsection(string subsection){
    m_subsection = subsection;
  }
  public void SetByline(string byline){
    m_byline = byline;
  }
  public void SetCopyright(string copyright){
    m_copyright = copyright;
  }
  public void SetAnnotation(string annotation){
    m_annotation = annotation;
  }
  /// <summary>
  /// Stored for the link handlers, which pack page and article into the code sent by
  /// OnAVLinkArticle.
  /// </summary>
  public void SetLink(int linkFromPage, int linkToPage, int linkFromArticle, int linkToArticle){
    idlinkFromPage = linkFromPage;
    idlinkToPage = linkToPage;
    idlinkFromArticle = linkFromArticle;
    idlinkToArticle = linkToArticle;
  }
  public void SetCaption(string caption){
    m_caption = caption;
  }
  public void SetArtid(string artid, string issue_id){
    m_artid = artid;
    m_issue_id = issue_id;
  }
  public void SetPDNPath(string pdn_path){
    m_pdn_path = pdn_path;
  }
  public void SetPageNames(System.Collections.ObjectModel.Collection<string> pagenames){
    m_pagenames = pagenames;
  }
  public void SetMailData(string printTitle, string mailtoSubject, string user){
    m_printTitle = printTitle;
    m_mailtoSubject = mailtoSubject;
    m_user = user;
  }
  public void SetFDResources(ResourceDictionary resdic) {
    m_fdresdic=resdic;
  }
  public void SetAVZoom(int zoom){
    // Values of 10 or less leave the zoom unchanged, yet the content is still resized. The reader
    // holds larger values to its 60–140 range, so 200 becomes 140.
    if(zoom>10) flwdocreader.Zoom = zoom;
    this.ContentChangedSize(flwdocreader.ActualWidth,flwdocreader.ActualHeight);
  }
  public int GetAVZoom(){
    // The cast drops any fraction of the reader's zoom.
    return (int)(flwdocreader.Zoom);
  }
  public int GetAVPagesCount(){
    return flwdocreader.PageCount;
  }
  public int GetAVPageNumber(){
    return flwdocreader.PageNumber;
  }

  public FontFamily DefaultFontFamily {
    get {
      return this._defaultFontFamily;
    }
    set {
      this.SetFontFamily(value);
    }
  }
  public FontStyle DefaultFontStyle {
    get {
      return this._defaultFontStyle;
    }
    set {
      this.SetFontStyle(value);
    }
  }
  public double DefaultFontSize {
    get {
      return this._defaultFontSize;
    }
    set {
      this.SetFontSize(value);
    }
  }
  public FontWeight DefaultFontWeight {
    get {
      return this._defaultFontWeight;
    }
    set {
      this.SetFontWeight(value);
    }
  }
  public Brush DefaultForeBrush {
    get {
      return this._defaultForeBrush;
    }
    set {
      this.SetForeBrush(value);
    }
  }
  public void AVZoomChanged_Fire(){
    // Handlers run synchronously on the calling thread and receive the current whole-number zoom.
    this.raise_OnAVZoomChanged(this,
      (int)(flwdocreader.Zoom));
  }
	
  /// <summary>
  /// Clean up any resources being used.
  /// </summary>
  /// 
  public void Dispose() {
    // The call with true frees the unmanaged image records, so finalization is no longer needed.
    this.Dispose(true);
    GC.SuppressFinalize(this);
  }
  
  /// <summary>
  /// Nulling the pointer after freeing means a second call frees nothing.
  /// </summary>
  unsafe private void ReleaseResources() {
    if(imgpos != null){
      Marshal.FreeHGlobal((IntPtr)imgpos);
      imgpos = null;
    }
  }

  /// <summary>
  /// Build the layout for the control.
  /// </summary>
  [System.Diagnostics.DebuggerNonUserCode]
  public void InitializeComponent() {
    if(_contentLoaded){
      return;
    }
    this.CreateGrid();
    _contentLoaded = true;

    SizeChanged += new System.Windows.SizeChangedEventHandler(OnSizeChanged);
    this.Content = myGrid;

  }

  /// <summary>
  /// Replaces the displayed document on every call. PreInit runs first, and the new document is
  /// attached to the reader before SetContentFD fills it.
  /// </summary>
  public void UpdateAVDocument() {
    PreInit();

    m_flowdoc = new FlowDocument();
    
    m_flowdoc.TextAlignment =TextAlignment.Justify;
    // Simple line breaking with hyphenation keeps justified columns from leaving wide gaps without
    // the cost of whole-paragraph optimisation.
    m_flowdoc.IsOptimalParagraphEnabled =false;
    m_flowdoc.IsHyphenationEnabled=true;
    // With flexible column width, ColumnWidth is a minimum and columns grow to fill the page
    // width.
    m_flowdoc.IsColumnWidthFlexible=true;
    m_flowdoc.Background=this._defaultForeBrush;

    m_flowdoc.ColumnWidth = maxColWidth;
    m_flowdoc.ColumnGap = 20;

    // This is the dictionary given to SetFDResources, or null if that was never called.
    m_flowdoc.Resources=m_fdresdic;

    // Pages get 10 units of padding at the sides and 20 at the top and bottom.
    Thickness pagePaddingThk = new Thickness(10, 20, 10, 20);
    m_flowdoc.PagePadding=pagePaddingThk;

    this.MinWidth = maxColWidth+100;
    this.MinHeight = 200;

    flwdocreader.Document = m_flowdoc;

        this.SetContentFD();

        this.VerticalAlignment = VerticalAlignment.Top;
        flwdocreader.VerticalAlignment = VerticalAlignment.Top;
        this.HorizontalAlignment = HorizontalAlignment.Left;
        flwdocreader.HorizontalAlignment = HorizontalAlignment.Left;

        // Before the first layout pass the reader's ActualWidth and ActualHeight are still 0.
        this.ContentChangedSize(flwdocreader.ActualWidth,flwdocreader.ActualHeight);
    
  }

  public void PrintAV() {
    try{
      // The reader shows the print dialog itself; any exception is reported in a message box
      // instead of reaching the host.
      flwdocreader.Print();
      
    }catch(Exception e){
      MessageBox.Show(e.Message,
        "ArticleViewWindow");
    }
  }
  public void MailAV() {
    try{
      // The message goes to the system's mail program: the user, the subject, then the title and
      // the article's text as the document shows it.
      string body = m_printTitle + "\r\n\r\n" + new TextRange(m_flowdoc.ContentStart, m_flowdoc.ContentEnd).Text;
      // EscapeDataString percent-encodes each part, so '&', '?' or line breaks in the subject or
      // body cannot break up the mailto link. If no document has been built, m_flowdoc is null and
      // the error goes to the message box.
      Process.Start("mailto:" + Uri.EscapeDataString(m_user ?? "") +
        "?subject=" + Uri.EscapeDataString(m_mailtoSubject ?? "") +
        "&body=" + Uri.EscapeDataString(body));
    }catch(Exception e){
      MessageBox.Show(e.Message,
        "ArticleViewWindow");
    }
  }

  /// <summary>
  /// Only the disposing path frees the unmanaged image records; a call with false does nothing.
  /// </summary>
  virtual protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
    if(disposing){
      this.ReleaseResources();
      return;
    }
  }
	
  /// <summary>
  /// zoom is the reader's zoom level in percent.
  /// </summary>
  public delegate void AVZoomChangedEventHandler(object sender, int zoom);
	
  /// <summary>
  /// res is the link code set in idresult by the link handlers and also returned by GetResult.
  /// </summary>
  public delegate void AVLinkArticleEventHandler(object sender, int res);
}
}
