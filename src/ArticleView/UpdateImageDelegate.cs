/*
 * Signature of a callback that replaces image idImg's bitmap with stream data.
 */
namespace ArticleView {
   internal delegate void UpdateImageDelegate(int idImg, System.IO.MemoryStream bmpSrc);
}
