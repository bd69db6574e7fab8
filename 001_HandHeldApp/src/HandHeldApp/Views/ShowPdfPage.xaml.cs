/*
 * Displays an HTML report in a web view, either raw HTML passed in or the pages of a tyre scan
 * report, and can export that report as a shared PDF. For a scan, the HTML for each page is
 * generated by ReportMaker.MakeHTMLCar, off the UI thread where possible, and kept in _pageCache
 * keyed by page index. pageIndex and the tyres-per-row flag together decide what is shown, and the
 * navigation icons are kept in step with pageIndex and reportPages.Count. Toggling the
 * tyres-per-row layout clears the cache and returns to the first page.
 */
using HandHeldApp.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.IO;
using Template = HandHeldApp.Views.Template;

namespace HandHeldApp.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ShowPdfPage : Template
{
    /// <summary>
    /// Zero-based index of the shown page within ReportMaker.reportPages.
    /// </summary>
    int pageIndex = 0;
    bool optionsPrintLandscape = false;
    bool optionsPrintFourTyres = false;
    private LanneVia.Scan _workingScan;
    /// <summary>
    /// Cached page HTML for the current tyres-per-row setting only, so it must be cleared whenever
    /// that setting changes.
    /// </summary>
    private Dictionary<int, string> _pageCache;

    public ShowPdfPage() : base(false)
    {
		InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    /// <summary>
    /// Shows ready-made HTML with all scan controls hidden; any exception is logged, leaving the
    /// page blank.
    /// </summary>
    public ShowPdfPage(string text)
        : this()
    {
        try
        {
            _WebViewerPage.Source = new HtmlWebViewSource { Html = text };
            this.ShowScanNavigation(false);
        }
        catch (Exception ex)
        {
            RaltaVik._Xamarin.XamarinHelpers.Log(ex);
        }
    }

    void ShowScanNavigation(bool show)
    {
        this.TyresPerRow.IsVisible = show;
        this.PageNext.IsVisible = show;
        this.PagePrev.IsVisible = show;
        this.SavePdf.IsVisible = show;
    }

    public ShowPdfPage(LanneVia.Scan _scan)
        : this()
    {
        try
        {
            this.ShowScanNavigation(true);

            // The flag still holds its field default here, because the only earlier work is the
            // parameterless constructor.
            if (this.optionsPrintFourTyres)
            {
                this.TyresPerRow.Source = "PdfReport/four_tyres.svg";
            }
            else
            {
                this.TyresPerRow.Source = "PdfReport/two_tyres.svg";
            }

            pageIndex = 0;
            _workingScan = _scan;

            _pageCache = new Dictionary<int, string>();

            // The layout toggle is offered only above four tyres: six tyres shows it, four hides
            // it.
            if (_workingScan.Tyres.Count > 4)
            {
                this.TyresPerRowGrid.IsVisible = true;
            }
            else
            {
                this.TyresPerRowGrid.IsVisible = false;
            }

            // The returned HTML is discarded; this call runs ahead of SetupPageNavigation, which
            // reads reportPages.Count.
            LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, -1);
            this.SetupPageNavigation();

            // Not awaited, so the constructor returns before the first page has rendered.
            InitializeFirstPage();
        }
        catch (Exception ex)
        {
            RaltaVik._Xamarin.XamarinHelpers.Log(ex);
        }
    }

    /// <summary>
    /// Generates page 0 on a worker thread with the loading overlay shown; the finally block hides
    /// the overlay even if generation throws.
    /// </summary>
    private async void InitializeFirstPage()
    {
        LoadingOverlay.IsVisible = true;
        try
        {
            var html = await Task.Run(() => LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, pageIndex));
            _pageCache[pageIndex] = html;

                _WebViewerPage.Source = new HtmlWebViewSource { Html = _pageCache[pageIndex] };
        }
        finally
        {
            LoadingOverlay.IsVisible = false;
        }
    }

    /// <summary>
    /// Returns cached HTML, or renders it with the overlay visible. The flag is copied before
    /// rendering to detect a toggle during the delay or render. Example: the user pages to index 2
    /// in the two-tyre layout, then switches to four tyres while it renders. The stale HTML is
    /// dropped rather than cached, and the page at the current pageIndex (0 after the toggle) is
    /// fetched with the new setting.
    /// </summary>
    private async Task<string> GetPageHtml(int index)
    {
        if (!_pageCache.ContainsKey(index))
        {
            LoadingOverlay.IsVisible = true;
            try
            {
                // Arbitrary sleep so the show can catch up and display the overlay
                await Task.Delay(2000);
                var fourTyres = optionsPrintFourTyres;
                var html = await Task.Run(() => LanneVia.ReportMaker.MakeHTMLCar(_workingScan, fourTyres, index));
                if (fourTyres != optionsPrintFourTyres)
                {
                    return await GetPageHtml(pageIndex);
                }
                _pageCache[index] = html;
            }
            finally
            {
                LoadingOverlay.IsVisible = false;
            }
        }

        return _pageCache[index];
    }

    /// <summary>
    /// With 3 pages and pageIndex 2, Next is grayed and Prev active; with a single page both arrow
    /// grids are hidden.
    /// </summary>
    private void SetupPageNavigation()
    {
        if (pageIndex == LanneVia.ReportMaker.reportPages.Count - 1)
        {
            this.PageNext.Source = "PdfReport/page_next_gray.svg";
        }
        else
        {
            this.PageNext.Source = "PdfReport/page_next.svg";
        }

        if (pageIndex == 0)
        {
            this.PagePrev.Source = "PdfReport/page_prev_gray.svg";
        }
        else
        {
            this.PagePrev.Source = "PdfReport/page_prev.svg";
        }

        if (LanneVia.ReportMaker.reportPages.Count == 1)
        {
            this.PageNextGrid.IsVisible = false;
            this.PagePrevGrid.IsVisible = false;
        }
        else
        {
            this.PageNextGrid.IsVisible = true;
            this.PagePrevGrid.IsVisible = true;
        }
    }

    /// <summary>
    /// Renders synchronously on the UI thread and does not fill the cache, so the first page is
    /// regenerated when the user navigates back to it.
    /// </summary>
    public void TyresPerRow_Clicked(object sender, EventArgs e)
    {
        optionsPrintFourTyres = !optionsPrintFourTyres;
        _pageCache?.Clear();

        if (this.optionsPrintFourTyres)
        {
            this.TyresPerRow.Source = "PdfReport/four_tyres.svg";
        }
        else
        {
            this.TyresPerRow.Source = "PdfReport/two_tyres.svg";
        }

        pageIndex = 0;

        if (pageIndex == 0)
        {
            this.PagePrev.Source = "PdfReport/page_prev_gray.svg";
        }

        if (pageIndex < LanneVia.ReportMaker.reportPages.Count - 1)
        {
            this.PageNext.Source = "PdfReport/page_next.svg";
        }

        // As in the constructor, this runs before SetupPageNavigation reads the page count for the
        // new layout.
        LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, -1);
        this.SetupPageNavigation();

        string source = LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, pageIndex);
        _WebViewerPage.Source = new HtmlWebViewSource { Html = source };
    }

    /// <summary>
    /// pageIndex is changed before the await, so a second click during rendering is checked against
    /// the already moved index.
    /// </summary>
    public async void PagePrev_Clicked(object sender, EventArgs e)
    {
        if (pageIndex > 0)
        {
            // Leaving the last page makes Next active again.
            if (pageIndex == LanneVia.ReportMaker.reportPages.Count - 1)
            {
                this.PageNext.Source = "PdfReport/page_next.svg";
            }

            pageIndex = pageIndex - 1;
            _WebViewerPage.Source = new HtmlWebViewSource
            {
                Html = await GetPageHtml(pageIndex)
            };

            if (pageIndex == 0)
            {
                this.PagePrev.Source = "PdfReport/page_prev_gray.svg";
            }
        }
    }

    public async void PageNext_Clicked(object sender, EventArgs e)
    {
        // Example with 3 pages: from index 1 the index becomes 2, which equals Count - 1, so Next
        // is grayed.
        if (pageIndex < LanneVia.ReportMaker.reportPages.Count - 1)
        {
            if (pageIndex == 0)
            {
                this.PagePrev.Source = "PdfReport/page_prev.svg";
            }

            pageIndex = pageIndex + 1;

            if (pageIndex == LanneVia.ReportMaker.reportPages.Count - 1)
            {
                this.PageNext.Source = "PdfReport/page_next_gray.svg";
            }

            _WebViewerPage.Source = new HtmlWebViewSource
            {
                Html = await GetPageHtml(pageIndex)
            };
        }
    }

    public void SavePdf_Clicked(object sender, EventArgs e)
    {
        SaveToPdf();
    }

    /// <summary>
    /// Default parameters let this serve as an event handler or be called directly. Each report
    /// page is rendered in turn into the shared web view and converted to its own PDF. The pages
    /// are merged into one file and shared, and the current page is shown again afterwards. Any
    /// failure is logged and an alert is displayed, and the popup is closed in all cases.
    /// </summary>
    public async void SaveToPdf(object sender = null, EventArgs e = null)
    {
        try
        {
            await this.ShowPopup(App.Current.Translations.ProcessingPopup);

            //Wait for popup to dislay
            await Task.Delay(25);

            string report_root_path = RaltaVik._Xamarin.XamarinHelpers.PlatformHelper.RootPath;
            string report_sub_path = "Reports";
            string vrn = App.WorkingScan.Vehicle.VRN;
            string report_separator = "_";
            // Produces a name shaped like VRN_yyyyMMdd_HHmmss_. in UTC, which becomes
            // VRN_yyyyMMdd_HHmmss_.pdf once the extension is added below.
            string report_path = Path.Combine(report_root_path, report_sub_path, vrn + report_separator + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_") + ".");

            string pdfFilePath = report_path + "pdf";

            var pageSize = HtmlToPdf.Maui.Models.PageSize.IsoA4;
            if (App.IsUSA)
            {
                pageSize = HtmlToPdf.Maui.Models.PageSize.NaLetter;
            }
            if (optionsPrintLandscape)
            {
                pageSize.AsLandscape();
            }
            // Save each page as a pdf

            List<string> pagePdfs = new();
            // Pages are converted one at a time because each needs the web view to hold that
            // page's HTML.
            for (int currentPageIndex = 0; currentPageIndex < LanneVia.ReportMaker.reportPages.Count; currentPageIndex++)
            {
                var source = LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, currentPageIndex);
                _WebViewerPage.Source = new HtmlWebViewSource { Html = source };

                var fileName = $"{currentPageIndex}.pdf";
                var pagePdfResult = await HtmlToPdf.Maui.ToPdfService.ToPdfAsync(_WebViewerPage, fileName, pageSize);

                // Only results reporting success whose file exists are kept, so the count check
                // below detects any missing page.
                if (!pagePdfResult.IsError && File.Exists(pagePdfResult.Result))
                {
                    pagePdfs.Add(pagePdfResult.Result);
                }
            }

            // Re render the currently selected page
            string currentSource = LanneVia.ReportMaker.MakeHTMLCar(_workingScan, optionsPrintFourTyres, pageIndex);
            _WebViewerPage.Source = new HtmlWebViewSource { Html = currentSource };

            if (pagePdfs.Count < LanneVia.ReportMaker.reportPages.Count)
            {
                throw new IOException("A report page could not be converted to PDF");
            }

            // Combine the pages
            PdfSharp.Pdf.PdfDocument outputDocument = new PdfSharp.Pdf.PdfDocument();
            // Pages are appended in the order they were converted, which is report page order.
            foreach (var pagePath in pagePdfs)
            {
                if (!File.Exists(pagePath))
                {
                    continue;
                }
                var pagePdf = PdfSharp.Pdf.IO.PdfReader.Open(pagePath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                foreach (var page in pagePdf.Pages)
                {
                    outputDocument.AddPage(page);
                }
            }

            outputDocument.Save(pdfFilePath);
            var pdfFileExists = File.Exists(pdfFilePath);

            // Clean up
            foreach (var pagePath in pagePdfs)
            {
                if (File.Exists(pagePath))
                {
                    File.Delete(pagePath);
                }
            }

            // The 1x1 rectangle at the origin gives the share sheet an anchor point on platforms
            // that present it as a popover.
            await Share.RequestAsync(new ShareFileRequest
            {
                Title = this.Title,
                File = new ShareFile(pdfFilePath),
                PresentationSourceBounds = new Microsoft.Maui.Graphics.Rect(0, 0, 1, 1)
            });
        }
        catch (Exception ex)
        {
            RaltaVik._Xamarin.XamarinHelpers.Log(ex);
            await this.DisplayAlert(App.Current.Translations.FailedPopup, App.Current.Translations.CannotPrintPopup, App.Current.Translations.OkPopup);
        }
        finally
        {
            this.ClosePopup();
        }
    }

    /// <summary>
    /// Shows the processing popup, waits 25 ms for it to appear, then closes it in finally;
    /// exceptions are only logged.
    /// </summary>
    public async Task Print(object sender = null, EventArgs e = null)
    {
        try
        {
            await this.ShowPopup(App.Current.Translations.ProcessingPopup);

            //Wait for popup to dislay
            await Task.Delay(25);


        }
        catch (Exception ex)
        {
            RaltaVik._Xamarin.XamarinHelpers.Log(ex);

        }
        finally
        {
            this.ClosePopup();
        }

    }

    /// <summary>
    /// Awaits Print so that its popup handling completes within this handler.
    /// </summary>
    async void PrintButton(object sender, EventArgs e)
    {

        await this.Print();
    }
}
