/*
 * Extends the WPF FlowDocumentReader so that zoom, viewing-mode and print changes are reported to
 * the owning ArticleViewWindowControl. The owner receives the new content size through
 * ContentChangedSize, and for zoom it is also told to raise its zoom event. After loading, and
 * after each find command, the reader's visual tree is walked to hook the zoom slider's
 * ValueChanged once and to make every TextBox focusable and enabled. When the paginator's page
 * size changes during the base print command, the document background becomes white and the
 * content is resized to the page while the owner's flPrinting flag is set. Completion or cancel
 * puts back the saved background and the on-screen size.
 */
namespace ArticleView {
   using System;
   using System.Windows.Controls;
   using System.Windows.Documents;
   using System.Windows;
   using System.Windows.Media;

   public class FlowDocumentReaderAV : FlowDocumentReader {

      /// <summary>
      /// Owner set by the constructor and used by every resize and zoom override, so each of them
      /// throws if it is null.
      /// </summary>
      protected ArticleViewWindowControl m_avwc = null;
      /// <summary>
      /// Document background saved by OnPrintCommand and restored when printing completes or is
      /// cancelled.
      /// </summary>
      protected Brush        oldbg = null;

      /// <summary>
      /// Set once the slider's ValueChanged is hooked, so the repeated walks (on load and on each
      /// find) never add the handler twice.
      /// </summary>
      protected bool flSliderInit;

      /// <summary>
      /// Methed searches Slider in FlowDocumentReaderAV and turns Focusable_IsEnabled to true for TextBox
      /// </summary>
      public void FindElPanel(Panel panel)
      {
         UIElement	theChild = null;
         UIElement	childchild;
         int n;

         ToolBar toolbar = null;
         childchild      = null;
         Panel   cpanel  = null;
         Panel   spanel  = null;
         Slider  slider = null;

         if (panel == null)
            return;

         // The walk is depth-first. A Border is looked through to its single child, and that child
         // is then tested for Slider, TextBox, ToolBar or Panel. Exact type comparison is used, so
         // subclasses of these types are not matched.
         for (n = 0; n < panel.Children.Count; ++n) {
            theChild = panel.Children[n];

            if (theChild.GetType() == typeof(Border)) {
               Border border = (Border)theChild;

               theChild = border.Child;

               if (theChild == null)
                  continue;
            }

            if (theChild.GetType() == typeof(Slider)) {
               // Only the first slider found across all walks gets the handler; sliders met later
               // are skipped.
               if (flSliderInit)
                  continue;

               slider = (Slider)theChild;
               slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(OnSliderPropertyChanged);

               flSliderInit = true;
            }

            if (theChild.GetType() == typeof(TextBox)) {
               TextBox textbox = (TextBox)theChild;

               textbox.Focusable = true;
               textbox.IsEnabled = true;
            }

            // toolbar
            toolbar = theChild as ToolBar;

            if (toolbar != null) {
               int m;

               // Toolbar items are walked separately because a ToolBar is not a Panel; an item
               // that is not a UIElement is skipped.
               for (m = 0; m < toolbar.Items.Count; m++) {
                  childchild = toolbar.Items[m] as UIElement;

                  if (childchild == null)
                     continue;

                  if (childchild.GetType() == typeof(Border)) {
                     childchild = ((Border)childchild).Child;

                     if (childchild == null)
                        continue;
                  }

                  spanel = childchild as Panel;

                  if (spanel != null) {
                     FindElPanel(spanel);
                  }
               }

               // The toolbar's nested panels have already been searched above, so the Panel test
               // below is skipped for it.
               continue; 
            }

            cpanel = theChild as Panel;

            if (cpanel != null) {
               FindElPanel(cpanel);
            }
         }
      }

      /// <summary>
      /// Called when the Slider value has changed
      /// </summary>
      public void OnSliderPropertyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         // Sets flwdocreader size to  avwc size
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
         // Sets zoom
         m_avwc.AVZoomChanged_Fire();
      }

      /// <summary>
      /// Called when FlowDocumentReaderAV is initialized
      /// </summary>
      public void OnLoaded(object sender, RoutedEventArgs e)
      {
         int n;

         // Only the reader's direct visual children are passed in; a child that is not a Panel
         // arrives as null and FindElPanel returns at once.
         int nSize = this.VisualChildrenCount;
         // An exception ends the rest of the walk but is swallowed, so loading goes on with the
         // slider possibly unhooked or some text boxes unchanged.
         try {
            for (n = 0; n < nSize; ++n)
               FindElPanel(this.GetVisualChild(n) as Panel);
         } catch (Exception) {
            // Nothing to do with exceptions
         }
      }

      /// <summary>
      /// Subscribed by the constructor but does nothing.
      /// </summary>
      public void OnInitialized(object sender, EventArgs e)
      {
      }


      /// <summary>
      /// Subscribing to Loaded makes the walk run once the reader's template has built its visual
      /// tree.
      /// </summary>
      public FlowDocumentReaderAV(ArticleViewWindowControl avwc) : base()
      {
         flSliderInit = false;

         this.m_avwc = avwc;
         this.Loaded += new RoutedEventHandler(OnLoaded);
         this.Initialized += new EventHandler(OnInitialized);
      }

      /// <summary>
      /// Called when find button is pressed
      /// </summary>
      protected override void OnFindCommand() {
         int n;

         // The base find command runs first, so elements it brings into the tree are reached by
         // the walk that follows.
         base.OnFindCommand();

         int nSize = this.VisualChildrenCount;
         try {
            for (n = 0; n < nSize; ++n)
               FindElPanel(this.GetVisualChild(n) as Panel);
         } catch (Exception) {
            // Nothing with exceptions too
         }
      }

      /// <summary>
      /// Called when zoom out button is pressed
      /// </summary>
      protected override void OnDecreaseZoomCommand() {
         // The base step runs before the owner is notified, so the owner's handlers see the
         // changed zoom.
         base.OnDecreaseZoomCommand();

         // Sets flwdocreader size to  avwc size
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
         // Sets zoom
         m_avwc.AVZoomChanged_Fire();
      }

      /// <summary>
      /// Called when zoom in button is pressed
      /// </summary>
      protected override void OnIncreaseZoomCommand() {
         base.OnIncreaseZoomCommand();

         // Sets flwdocreader size to  avwc size
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
         // Sets zoom
         m_avwc.AVZoomChanged_Fire();
      }

      /// <summary>
      /// A viewing-mode switch only pushes the size; no zoom event is raised.
      /// </summary>
      protected override void SwitchViewingModeCore(FlowDocumentReaderViewingMode viewingMode) {
         base.SwitchViewingModeCore(viewingMode);
         // Sets flwdocreader size to  avwc size
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
      }

      protected override void OnPrintCommand() {

         DocumentPaginator dp = null;

         // Document must be a paginator source. Its page size is sampled before the base print
         // command so that a change made during that call can be detected below.
         IDocumentPaginatorSource idpsDocm = Document as IDocumentPaginatorSource;
         dp = idpsDocm.DocumentPaginator;
         double docWidth = dp.PageSize.Width;
         double docHeight = dp.PageSize.Height;
         base.OnPrintCommand();

         // Saved unconditionally, so completion and cancel restore it even when no resize took
         // place.
         oldbg = Document.Background;

         // Example: an 800x600 page size that reads 816x1056 after the base call sets flPrinting,
         // whitens the background and resizes the content to 816x1056. If the size is unchanged,
         // nothing here runs.
         if((docWidth != dp.PageSize.Width) || (docHeight != dp.PageSize.Height))
         {
         m_avwc.flPrinting = true;
         Color c = Colors.White;
         Document.Background = new SolidColorBrush(c);

         m_avwc.ContentChangedSize(dp.PageSize.Width,dp.PageSize.Height);
      }
    }

      /// <summary>
      /// Clears the printing flag, restores the saved background and sizes the content back to the
      /// reader's on-screen size.
      /// </summary>
      protected override void OnPrintCompleted() {
         base.OnPrintCompleted();
         m_avwc.flPrinting = false;
         Document.Background = oldbg;
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
      }

      /// <summary>
      /// Undoes the print state as OnPrintCompleted does, but before the base cancel runs.
      /// </summary>
      protected override void OnCancelPrintCommand() {
         m_avwc.flPrinting = false;
         Document.Background = oldbg;
         m_avwc.ContentChangedSize(m_avwc.flwdocreader.ActualWidth, m_avwc.flwdocreader.ActualHeight);
         base.OnCancelPrintCommand();
      }
   }
}
