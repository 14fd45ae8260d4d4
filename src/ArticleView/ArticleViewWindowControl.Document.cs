namespace ArticleView {
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.IO;

/// <summary>
/// The part of ArticleViewWindowControl that builds the document: layout from the host's
/// rectangles, the article's blocks, the images and their updates.
/// </summary>
public partial class ArticleViewWindowControl
{
  // Column width, in WPF units, when the host gives no paragraph rectangles.
  private const int defColWidth = 250;
  // Columns the title spans on the page, from its rectangle; PreInit sets it.
  private int nColTitle;

  public ArticleViewWindowControl() {
    m_imgelcol = new Collection<ImageElements>();
    m_imgRects = new Collection<Rect>();
    m_imgSrc = new Collection<BitmapSource>();
    m_imgBylines = new Collection<string>();
    m_imgTexts = new Collection<string>();
    m_paragrRects = new Collection<Rect>();
    m_pagenames = new Collection<string>();

    _defaultFontFamily = new FontFamily("Georgia");
    _defaultFontSize = 14;
    _defaultFontStyle = FontStyles.Normal;
    _defaultFontWeight = FontWeights.Normal;
    _defaultForeBrush = new SolidColorBrush(Color.FromRgb(0xFA, 0xF8, 0xF0));
    maxColWidth = defColWidth;
  }

  /// <summary>
  /// Forgets the previous article before the host sets a new one.
  /// </summary>
  public void ResetAVDocument(){
    lengthText = 0;
    posParseTag = 0;
    m_imgelcol.Clear();
    m_figxTitle = null;
  }

  public void SetRectangles(Collection<Rect> imgRects, Collection<BitmapSource> imgSrc, Collection<string> imgBylines, Collection<string> imgTexts, Collection<Rect> paragrRects){
    m_imgRects = imgRects;
    m_imgSrc = imgSrc;
    m_imgBylines = imgBylines;
    m_imgTexts = imgTexts;
    m_paragrRects = paragrRects;
  }

  /// <summary>
  /// Derives the layout from the host's rectangles, which are in the host's pixels, and places
  /// each image at the top of the paragraph that follows it on the page.
  /// </summary>
  unsafe private void PreInit(){
    int i, j, nPar;
    double fx = GetDpiFactor(1);
    double w = 0;

    foreach(Rect r in m_paragrRects){
      if(r.Width > w) w = r.Width;
    }
    maxColWidth = (w > 0) ? (int)(w*fx) : defColWidth;
    nColTitle = 0;
    if(m_rctitle != null){
      nColTitle = Math.Max(1, (int)(((System.Drawing.Rectangle)m_rctitle).Width*fx/maxColWidth));
    }

    ReleaseResources();
    m_imgelcol.Clear();
    if(m_imgRects.Count > 0){
      imgpos = (ImagePos*)Marshal.AllocHGlobal(m_imgRects.Count*sizeof(ImagePos));
    }

    // Paragraph i of the article stands at m_paragrRects[i]; parEnd[i] is the offset of its end,
    // counted as ParseTextWithTag counts it.
    string[] arrStrings = m_artText.Split(new string[] { "<P>", "<p>" }, StringSplitOptions.RemoveEmptyEntries);
    int[] parEnd = new int[arrStrings.Length];
    for(i = 0; i < arrStrings.Length; i++){
      parEnd[i] = (i > 0 ? parEnd[i-1] : 0) + 3 + arrStrings[i].Length;
    }
    nPar = Math.Min(arrStrings.Length, m_paragrRects.Count);

    for(j = 0; j < m_imgRects.Count; j++){
      Rect rc = m_imgRects[j];
      imgpos[j] = new ImagePos();
      m_imgelcol.Add(new ImageElements());

      // An image above all the paragraphs, the lead picture, goes to the start of the first one.
      for(i = 0; i < nPar && m_paragrRects[i].Top >= rc.Bottom; i++);
      if(i == nPar){
        imgpos[j].flChangeParPush = 1;
        continue;
      }
      // Otherwise the first paragraph that starts below the image's top in a column that overlaps
      // it, or that stands in a column to its right; with none, the last paragraph.
      for(i = 0; i < nPar; i++){
        Rect p = m_paragrRects[i];
        if(p.Left >= rc.Right || (p.Top > rc.Top && p.Left < rc.Right && rc.Left < p.Right)) break;
      }
      if(i < nPar){
        imgpos[j].pos = parEnd[i];
        imgpos[j].flChangeTopPar = 1;
      }else{
        imgpos[j].pos = parEnd[arrStrings.Length-1];
      }
    }
  }

  /// <summary>
  /// Fills m_flowdoc with the article, leaving out the empty texts.
  /// </summary>
  private void SetContentFD(){
    double size = _defaultFontSize;

    m_flowdoc.FontFamily = _defaultFontFamily;
    m_flowdoc.FontSize = size;
    m_flowdoc.FontStyle = _defaultFontStyle;
    m_flowdoc.FontWeight = _defaultFontWeight;

    // A WPF element has one parent, so each document gets its own separators and title figure.
    sep1 = new Separator();
    sep2 = new Separator();
    sep3 = new Separator();
    m_figxTitle = new Figure();
    m_figxTitle.HorizontalAnchor = FigureHorizontalAnchor.ContentLeft;
    m_figxTitle.VerticalAnchor = FigureVerticalAnchor.ParagraphTop;
    m_figxTitle.Margin = new Thickness(0, 0, 0, 10);
    m_figxTitle.Padding = new Thickness(0);

    string header = String.Join(" | ", new string[] { m_titlemagazine, GetPageName(m_page), m_subsection }.Where(s => !String.IsNullOrEmpty(s)));
    foreach(Paragraph par in AddText(m_flowdoc.Blocks, header, -1, size*0.9, _defaultFontStyle, _defaultFontWeight)){
      par.MouseLeftButtonDown += new MouseButtonEventHandler(OnShowArtNM);
    }
    m_flowdoc.Blocks.Add(new BlockUIContainer(sep1));

    AddText(m_figxTitle.Blocks, m_title, -1, size*2, _defaultFontStyle, FontWeights.Bold);
    AddText(m_figxTitle.Blocks, m_subtitle, -1, size*1.3, _defaultFontStyle, _defaultFontWeight);
    if(m_figxTitle.Blocks.Count > 0){
      m_flowdoc.Blocks.Add(new Paragraph(m_figxTitle));
    }else{
      m_figxTitle = null;
    }

    AddText(m_flowdoc.Blocks, m_caption, -1, size, _defaultFontStyle, _defaultFontWeight);
    AddText(m_flowdoc.Blocks, m_byline, -1, size, FontStyles.Italic, _defaultFontWeight);
    AddText(m_flowdoc.Blocks, m_annotation, -1, size, _defaultFontStyle, FontWeights.Bold);
    m_flowdoc.Blocks.Add(new BlockUIContainer(sep2));

    // Only the article text is parsed from offset 0, so that InsertImages places the images.
    AddText(m_flowdoc.Blocks, m_artText, 0, size, _defaultFontStyle, _defaultFontWeight);
    AddText(m_flowdoc.Blocks, m_copyright, -1, size*0.8, _defaultFontStyle, _defaultFontWeight);

    m_flowdoc.Blocks.Add(new BlockUIContainer(sep3));
    AddLink("Continued from {0}", idlinkFromPage, idlinkFromArticle, OnLinkFromMouseUp);
    AddLink("Continued on {0}", idlinkToPage, idlinkToArticle, OnLinkToMouseUp);
  }

  /// <summary>
  /// Adds text, split into paragraphs with their SPAN highlights by ParseTextWithTag from offset
  /// pos, to blocks. Returns the paragraphs added: none for an empty text.
  /// </summary>
  private Collection<Paragraph> AddText(BlockCollection blocks, string text, int pos, double size, FontStyle style, FontWeight weight){
    if(String.IsNullOrEmpty(text)){
      return new Collection<Paragraph>();
    }
    posParseTag = pos;
    Collection<Paragraph> colpar = ParseTextWithTag(text);
    foreach(Paragraph par in colpar){
      par.FontSize = size;
      par.FontStyle = style;
      par.FontWeight = weight;
      blocks.Add(par);
    }
    return colpar;
  }

  /// <summary>
  /// Adds a link to a page of the issue, unless both its page and its article are 0.
  /// </summary>
  private void AddLink(string format, int page, int article, RoutedEventHandler onClick){
    if(page == 0 && article == 0){
      return;
    }
    Hyperlink link = new Hyperlink(new Run(String.Format(format, GetPageName(page) ?? (page+1).ToString())));
    link.Click += onClick;
    m_flowdoc.Blocks.Add(new Paragraph(link));
  }

  /// <summary>
  /// The name of a page of the issue, or null where the host gave none.
  /// </summary>
  private string GetPageName(int page){
    if(m_pagenames != null && page >= 0 && page < m_pagenames.Count){
      return m_pagenames[page];
    }
    return null;
  }

  /// <summary>
  /// Fits the column count, and the title figure, to the area the document now has.
  /// </summary>
  public void ContentChangedSize(double width, double height){
    // The negated tests also turn away NaN.
    if(m_flowdoc == null || !(width > 0) || !(height > 0)){
      return;
    }
    // A print page size is in document units, so the zoom does not count while printing.
    double zoom = flPrinting ? 100 : flwdocreader.Zoom;
    nCol = Math.Max(1, (int)(width*100/zoom/(maxColWidth + m_flowdoc.ColumnGap)));
    if(m_figxTitle != null && nColTitle > 0){
      m_figxTitle.Width = new FigureLength(Math.Min(nColTitle, nCol), FigureUnitType.Column);
    }
  }

  /// <summary>
  /// Image j, wimg wide, with its byline and text under it, for InsertImages.
  /// </summary>
  private Paragraph GetImage(int j, int wimg){
    Rect rc = m_imgRects[j];
    Paragraph par = new Paragraph();
    Image img = new Image();

    par.Margin = new Thickness(0);
    img.Width = wimg;
    if(rc.Width > 0){
      img.Height = wimg*rc.Height/rc.Width;
    }
    if(j < m_imgSrc.Count){
      img.Source = m_imgSrc[j];
    }
    par.Inlines.Add(new InlineUIContainer(img));
    if(j < m_imgBylines.Count && !String.IsNullOrEmpty(m_imgBylines[j])){
      Run r = new Run(m_imgBylines[j]);
      r.FontSize = _defaultFontSize*0.8;
      r.FontStyle = FontStyles.Italic;
      par.Inlines.Add(new LineBreak());
      par.Inlines.Add(r);
    }
    if(j < m_imgTexts.Count && !String.IsNullOrEmpty(m_imgTexts[j])){
      par.Inlines.Add(new LineBreak());
      par.Inlines.Add(new Run(m_imgTexts[j]));
    }
    m_imgelcol[j].elimg = img;
    return par;
  }

  /// <summary>
  /// Replaces the bitmap of image idImg, in the document too where it is placed. Runs on the
  /// control's thread.
  /// </summary>
  public void UpdateImage(int idImg, MemoryStream bmpSrc){
    if(!Dispatcher.CheckAccess()){
      Dispatcher.Invoke(new UpdateImageDelegate(UpdateImage), idImg, bmpSrc);
      return;
    }
    if(idImg < 0 || idImg >= m_imgSrc.Count){
      return;
    }
    m_imgSrc[idImg] = GetBitmap(bmpSrc);
    if(idImg < m_imgelcol.Count && m_imgelcol[idImg].elimg != null){
      m_imgelcol[idImg].elimg.Source = m_imgSrc[idImg];
    }
  }

  /// <summary>
  /// Decodes a bitmap in full, so that its stream may be closed afterwards.
  /// </summary>
  internal static BitmapSource GetBitmap(MemoryStream bmpSrc){
    BitmapImage bmp = new BitmapImage();
    bmpSrc.Position = 0;
    bmp.BeginInit();
    bmp.CacheOption = BitmapCacheOption.OnLoad;
    bmp.StreamSource = bmpSrc;
    bmp.EndInit();
    return bmp;
  }
}
}
