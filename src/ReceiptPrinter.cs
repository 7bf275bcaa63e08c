/*
 * Turns the receipt element of a live WebView2 page into a bitmap and prints it on a named Windows
 * printer. Render copies the element and the page styles into a standalone HTML document and loads
 * it in an off-screen WebView2 that shares the source's environment. It sizes that view to the
 * receipt's content width and captures a PNG screenshot through the DevTools protocol. Print
 * scales the bitmap to the same content width and draws it in vertical slices, one per page.
 * DeviceArea and PrintArea keep each slice inside what the printer can actually draw.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class ReceiptPrinter {
  [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);

  /// <summary>
  /// Paper width in millimetres maps to content width: 58 gives 40 mm, and any other value gives 60
  /// mm.
  /// </summary>
  internal static int ContentWidth(int paperWidth) { return paperWidth == 58 ? 40 : 60; }
  internal static async Task<Bitmap> Render(CoreWebView2 source, Control owner, int width) {
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    serializer.MaxJsonLength = 16777216;
    // The script throws unless the element exists and has data-ready set. ExecuteScriptAsync
    // returns the HTML as a JSON string literal, which Deserialize unwraps; the length limit is
    // raised because the document embeds every CSS rule.
    string html = serializer.Deserialize<string>(
      await source.ExecuteScriptAsync("(()=>{const r=document.getElementById('local-receipt');if(!r||!r.dataset.ready)throw Error('Receipt unavailable');return '<html><head><meta charset=\"utf-8\"><style>'+Array.from(document.querySelectorAll('style,link[rel=stylesheet]')).filter(e=>e.tagName==='STYLE').map(e=>e.textContent).join('')+'</style><style>'+Array.from(document.styleSheets).map(s=>Array.from(s.cssRules).map(r=>r.cssText).join('')).join('')+'</style></head><body>'+r.outerHTML+'</body></html>';})()"));
    if (string.IsNullOrEmpty(html)) throw new InvalidOperationException("Receipt document unavailable");
    // Inserted just before </head>, this block comes after the copied styles and, with !important,
    // wins, pinning the page and receipt to the content width.
    html = html.Replace("</head>", "<style>html,body{margin:0!important;padding:0!important;background:white!important;min-height:0!important;overflow:hidden!important;width:" + ContentWidth(width) + "mm!important}#local-receipt{position:static!important;left:auto!important;top:auto!important;width:" + ContentWidth(width) + "mm!important;margin:0!important;max-width:100%!important;overflow-wrap:anywhere!important}#local-receipt table{table-layout:fixed!important;width:100%!important}#local-receipt td:last-child{width:35%!important}#local-receipt img{max-width:100%!important}</style></head>");
    WebView2 view = new WebView2();
    // Millimetres to 96-DPI pixels: 60 mm × 96 / 25.4 ≈ 226.8, which becomes 227 px. The 600 px
    // height is provisional until the content is measured.
    view.Size = new Size((int)Math.Ceiling(ContentWidth(width) * 96 / 25.4), 600);
    view.Location = new Point(-10000, -10000);
    try {
      owner.Controls.Add(view);
      await view.EnsureCoreWebView2Async(source.Environment);
      TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
      view.CoreWebView2.NavigationCompleted += (sender, e) => loaded.TrySetResult(e.IsSuccess);
      view.NavigateToString(html);
      // Either a failed navigation or no completion within 15 seconds aborts the render.
      if (await Task.WhenAny(loaded.Task, Task.Delay(15000)) != loaded.Task || !await loaded.Task) throw new InvalidOperationException("Receipt render failed");
      // Waiting for every image to decode makes image heights count in the measurement below.
      await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", serializer.Serialize(new { expression = "Promise.all(Array.from(document.images).map(i=>i.decode()))", awaitPromise = true }));
      // The receipt's bottom edge plus 24 px of padding becomes the view height.
      int height = int.Parse(await view.CoreWebView2.ExecuteScriptAsync("Math.ceil(document.getElementById('local-receipt').getBoundingClientRect().bottom)+24"));
      if (height < 1 || height > 30000) throw new InvalidOperationException("Receipt size invalid");
      view.Height = height;
      // Waiting two animation frames lets the resized layout paint before the capture.
      await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", serializer.Serialize(new { expression = "new Promise(resolve=>requestAnimationFrame(()=>requestAnimationFrame(resolve)))", awaitPromise = true }));
      // Scale 2 doubles the resolution, so a 227 px view yields a 454 px wide PNG.
      string parameters = serializer.Serialize(new { format = "png", fromSurface = true, clip = new { x = 0, y = 0, width = view.Width, height = height, scale = 2 } });
      string result = await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", parameters);
      var payload = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(result);
      // The Bitmap copy lets both the stream and the decoded image be disposed, since an image
      // from FromStream needs its stream kept open.
      using (System.IO.MemoryStream stream = new System.IO.MemoryStream(Convert.FromBase64String((string)payload["data"])))
      using (Image image = Image.FromStream(stream)) return new Bitmap(image);
    } finally {
      // The view is removed and disposed whether rendering succeeded or threw.
      owner.Controls.Remove(view);
      view.Dispose();
    }
  }

  internal static SizeF DeviceArea(Graphics graphics) {
    IntPtr dc = graphics.GetHdc();
    try {
      // Indices 88/90 are LOGPIXELSX/LOGPIXELSY and 8/10 are HORZRES/VERTRES; the result is in
      // hundredths of an inch, e.g. 576 px at 203 dpi ≈ 283.7.
      int horizontalDpi = GetDeviceCaps(dc, 88), verticalDpi = GetDeviceCaps(dc, 90);
      int pixelWidth = GetDeviceCaps(dc, 8), pixelHeight = GetDeviceCaps(dc, 10);
      if (horizontalDpi <= 0 || verticalDpi <= 0 || pixelWidth <= 0 || pixelHeight <= 0) throw new InvalidOperationException("Printer drawable area unavailable");
      return new SizeF(pixelWidth * 100f / horizontalDpi, pixelHeight * 100f / verticalDpi);
    } finally { graphics.ReleaseHdc(dc); }
  }
  internal static RectangleF PrintArea(RectangleF printable, float paperWidth, float targetWidth) {
    // 2 mm expressed in hundredths of an inch, about 7.87, kept at the top, right and bottom but
    // not the left.
    const float minimumMargin = 2f / 25.4f * 100f;
    float left = Math.Max(0f, printable.Left), top = Math.Max(0f, printable.Top) + minimumMargin;
    float right = Math.Min(paperWidth, printable.Right) - minimumMargin, bottom = printable.Bottom - minimumMargin;
    float width = Math.Min(targetWidth, right - left);
    if (width <= 0 || bottom <= top) throw new InvalidOperationException("Printer paper size invalid");
    return new RectangleF(left, top, width, bottom - top);
  }
  internal static void Print(Bitmap image, string printer, int width, string title) {
    using (PrintDocument document = new PrintDocument()) {
      document.PrinterSettings.PrinterName = printer;
      if (!document.PrinterSettings.IsValid) throw new InvalidOperationException("Printer unavailable");
      document.DocumentName = title;
      document.PrintController = new StandardPrintController();
      document.OriginAtMargins = false;
      document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
      // Page units are hundredths of an inch: 80 mm gives 315, and 60 mm of content gives about
      // 236.2.
      int paperWidth = (int)Math.Round(width * 100 / 25.4);
      float targetWidth = ContentWidth(width) * 100f / 25.4f;
      // This is the image height once its width is scaled to the target width; the paper height
      // adds 32 units of slack.
      float scaledHeight = image.Height * targetWidth / image.Width;
      document.DefaultPageSettings.PaperSize = new PaperSize("Sysafen receipt", paperWidth, (int)Math.Ceiling(scaledHeight + 32));
      // The offset persists across PrintPage calls and marks the first source row not yet printed.
      float offset = 0f;
      document.PrintPage += (sender, e) => {
        SizeF deviceArea = DeviceArea(e.Graphics);
        RectangleF clip = e.Graphics.VisibleClipBounds;
        // The usable area is the smallest of the device size, the printable area and any non-empty
        // clip.
        float visibleWidth = Math.Min(deviceArea.Width, e.PageSettings.PrintableArea.Width);
        float visibleHeight = Math.Min(deviceArea.Height, e.PageSettings.PrintableArea.Height);
        if (clip.Width > 0) visibleWidth = Math.Min(visibleWidth, clip.Width);
        if (clip.Height > 0) visibleHeight = Math.Min(visibleHeight, clip.Height);
        RectangleF printable = PrintArea(new RectangleF(0f, 0f, visibleWidth, visibleHeight), paperWidth, targetWidth);
        float drawWidth = printable.Width, scale = drawWidth / image.Width;
        float left = printable.Left, top = printable.Top, availableHeight = printable.Height;
        // Rows that fit on this page are the available height divided by the scale, e.g. 236.2/454
        // ≈ 0.52, so 1000 units hold about 1922 rows.
        float segmentHeight = Math.Min(image.Height - offset, availableHeight / scale);
        e.Graphics.DrawImage(image, new RectangleF(left, top, drawWidth, segmentHeight * scale), new RectangleF(0, offset, image.Width, segmentHeight), GraphicsUnit.Pixel);
        offset += segmentHeight;
        // The half-pixel tolerance keeps float rounding from producing an extra blank page.
        e.HasMorePages = offset < image.Height - 0.5f;
      };
      document.Print();
    }
  }
}
