/*
 * Sends feedback and problem reports through the real view models, FeedbackReporterService, the
 * Sentry transport and the diagnostics collector. The Sentry SDK is pointed at EnvelopeServer, a
 * loopback HTTP listener that keeps each request body as text. Each delivery test initializes the
 * SDK with the listener's DSN, runs the view model's submit command, and flushes before the SDK
 * scope ends; it then searches the captured envelopes. The problem report also goes through the
 * save-copy interaction, and its JSON is checked field by field. The last two tests cover
 * redaction of the recent log lines and the disabled submit for a blank description.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Core.Logging;
using Core.Services;
using Core.Services.Diagnostics;
using Core.Services.Feedback;
using Core.ViewModels;
using Core.Views;
using ReactiveUI.Primitives;
using Sentry;
using Xunit;

namespace Core.Tests;

/// <summary>
/// A problem report as the program builds it: the dialog's view model over FeedbackReporterService,
/// the Sentry transport and the diagnostics collector, sent to a Sentry endpoint the test listens on.
/// </summary>
public sealed class FeedbackTests
{
    [Fact]
    public async Task ProblemReport_ArrivesWithItsDiagnosticsAndItsCopyIsSaved()
    {
        using var server = new EnvelopeServer();
        // A fresh install id for each test, from the private IdentityStore.
        var identity = new ReporterIdentityService(new IdentityStore());
        var reporter = Reporter(identity);
        string copyPath = Path.Combine(Path.GetTempPath(), $"problem-{Guid.NewGuid():N}.json");
        ProblemReportReceipt receipt;
        // Disposing the returned handle at the end of the using block shuts the SDK down.
        using (SentrySdk.Init(options =>
        {
            options.Dsn = server.Dsn;
            // With session tracking off, session envelopes do not join the ones the test searches.
            options.AutoSessionTracking = false;
            options.CacheDirectoryPath = null;
        }))
        using (var viewModel = new ProblemReportViewModel(
            reporter,
            new FeedbackAttachment("screenshot.png", "image/png", [137, 80, 78, 71]),
            typeof(HomeView)))
        {
            // The Output area is expected to come back as featureArea "Output" in the saved
            // diagnostics.
            viewModel.SelectedFeatureAreaOption = viewModel.FeatureAreas.Single(area => area.Value == FeedbackFeatureArea.Output);
            // The surrounding spaces are expected to be trimmed in the copy; the file path inside
            // the text is expected to stay in the message unchanged.
            viewModel.Description = "  The output of /home/ann/scans/invoice.pdf has no text layer  ";
            viewModel.ContactEmail = "ann@example.org";
            // The handler writes the JSON it receives to copyPath and completes the interaction;
            // the registration is disposed when the using block ends.
            using var save = viewModel.SaveCopyInteraction.RegisterHandler(context =>
            {
                File.WriteAllText(copyPath, context.Input);
                context.SetOutput(RxVoid.Default);
            });

            // The copy is saved only after the report has been submitted.
            receipt = await viewModel.SubmitCommand.Execute().ToTask();
            await viewModel.SaveCopyCommand.Execute().ToTask();

            Assert.True(viewModel.IsSubmitted);
            // Waits up to ten seconds for queued envelopes to reach the listener before the SDK is
            // disposed.
            await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));
        }

        Assert.Equal(FeedbackDeliveryStatus.Queued, receipt.Status);
        JsonNode copy = JsonNode.Parse(File.ReadAllText(copyPath))!;
        File.Delete(copyPath);
        Assert.Equal("Problem", copy["kind"]!.GetValue<string>());
        Assert.Equal("The output of /home/ann/scans/invoice.pdf has no text layer", copy["message"]!.GetValue<string>());
        Assert.Equal("ann@example.org", copy["contactEmail"]!.GetValue<string>());
        // The copy carries the same install id that the reporter and the collector share.
        Assert.Equal(identity.InstallId, copy["installId"]!.GetValue<Guid>());
        JsonNode diagnostics = copy["diagnosticEnvelope"]!;
        Assert.Equal("Output", diagnostics["featureArea"]!.GetValue<string>());
        // HomeView as the current view is expected to be reported as the Home screen.
        Assert.Equal("Home", diagnostics["screen"]!.GetValue<string>());
        Assert.Equal("screenshot.png", diagnostics["attachments"]![0]!["fileName"]!.GetValue<string>());

        // Exactly one captured envelope must be a feedback item; any other envelopes the SDK sends
        // are filtered out here.
        string envelope = Assert.Single(server.Envelopes, text => text.Contains("\"type\":\"feedback\""));
        Assert.Contains("has no text layer", envelope);
        Assert.Contains("\"filename\":\"screenshot.png\"", envelope);
        Assert.Contains("\"filename\":\"diagnostics.json\"", envelope);
        // The report id appears in the envelope as 32 hexadecimal digits without hyphens, which is
        // GUID format "N".
        Assert.Contains(diagnostics["reportId"]!.GetValue<Guid>().ToString("N"), envelope);
    }

    [Fact]
    public async Task Feedback_ArrivesWithItsScreenshotAndNoDiagnostics()
    {
        using var server = new EnvelopeServer();
        var identity = new ReporterIdentityService(new IdentityStore());
        var reporter = Reporter(identity);
        FeedbackDeliveryResult result;
        using (SentrySdk.Init(options =>
        {
            options.Dsn = server.Dsn;
            options.AutoSessionTracking = false;
            options.CacheDirectoryPath = null;
        }))
        using (var viewModel = new SendFeedbackViewModel(
            reporter,
            new FeedbackAttachment("screenshot.png", "image/png", [137, 80, 78, 71])))
        {
            viewModel.Message = "The queue cards could be smaller.";
            // A contact address made only of whitespace; the test asserts nothing about it
            // directly.
            viewModel.ContactEmail = " ";

            result = await viewModel.SubmitCommand.Execute().ToTask();
            await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));
        }

        Assert.Equal(FeedbackDeliveryStatus.Queued, result.Status);
        string envelope = Assert.Single(server.Envelopes, text => text.Contains("\"type\":\"feedback\""));
        Assert.Contains("The queue cards could be smaller.", envelope);
        Assert.Contains("\"filename\":\"screenshot.png\"", envelope);
        // Plain feedback carries no diagnostics attachment, so no diagnostics file name may
        // appear.
        Assert.DoesNotContain("diagnostics.", envelope);
        // The envelope is expected to tag the item as plain feedback.
        Assert.Contains("\"feedback.kind\":\"feedback\"", envelope);
    }

    [Fact]
    public void Diagnostics_RedactPersonalPathsInTheRecentLogLines()
    {
        var identity = new ReporterIdentityService(new IdentityStore());
        var logging = new NLog.Config.LoggingConfiguration();
        // The only logging rule sends every level to the RecentLogs target, the same one the
        // collector is given below.
        logging.AddRuleForAllLevels(LoggingConfigurator.RecentLogs);
        NLog.LogManager.Configuration = logging;
        // The logged line holds a home-directory path and an email address, and neither may
        // survive into the envelope.
        NLog.LogManager.GetLogger("FeedbackTests").Info("Opened /home/ann/private/letter.pdf for ann@example.org");
        var collector = new DiagnosticEnvelopeCollector(identity, LoggingConfigurator.RecentLogs);

        // Area Other, description "x", DocumentDetailView as the screen type and no attachments.
        DiagnosticEnvelope envelope = collector.Collect(new DiagnosticEnvelopeRequest(
            FeedbackFeatureArea.Other, "x", typeof(DocumentDetailView), []));

        // The logged line must appear exactly once in the envelope's recent logs.
        string line = Assert.Single(envelope.RecentLogs, line => line.Contains("Opened"));
        Assert.DoesNotContain("/home/ann", line);
        Assert.DoesNotContain("ann@example.org", line);
        // DocumentDetailView is expected to map to the Detail screen.
        Assert.Equal(ReporterScreen.Detail, envelope.Screen);
    }

    [Fact]
    public void ProblemReport_WithABlankDescription_CannotBeSent()
    {
        var identity = new ReporterIdentityService(new IdentityStore());
        using var viewModel = new ProblemReportViewModel(
            Reporter(identity),
            null,
            typeof(HomeView));
        // Starts as true, so the assertion can pass only if the observable pushes false.
        bool canSubmit = true;
        using var _ = viewModel.SubmitCommand.CanExecute.Subscribe(value => canSubmit = value);

        // A description of only spaces must keep the submit command disabled.
        viewModel.Description = "   ";

        Assert.False(canSubmit);
    }

    private sealed class IdentityStore : IReporterIdentityStore
    {
        /// <summary>
        /// A new GUID for each store instance, so each test has its own install id.
        /// </summary>
        public Guid InstallId { get; } = Guid.NewGuid();
    }

    /// <summary>The reporter as the program builds it: the Sentry transport and the diagnostics collector.</summary>
    private static FeedbackReporterService Reporter(ReporterIdentityService identity) =>
        new(new SentryFeedbackTransport(), identity, new DiagnosticEnvelopeCollector(identity, LoggingConfigurator.RecentLogs));

    /// <summary>
    /// Receives Sentry envelopes on a loopback port and keeps them as text.
    /// </summary>
    private sealed class EnvelopeServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _serving;

        public EnvelopeServer()
        {
            // Binding to port 0 makes the operating system choose a free loopback port; the probe
            // is stopped so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The DSN's key is "public" and its project is 1; the SDK derives the endpoint it
            // posts to from this host and port.
            Dsn = $"http://public@127.0.0.1:{port}/1";
            // The prefix is the root, so every path the SDK posts to on this port reaches
            // ServeAsync.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // The serving loop runs on the thread pool; Dispose waits on this task.
            _serving = Task.Run(ServeAsync);
        }

        public string Dsn { get; }

        /// <summary>
        /// ServeAsync adds to this list under a lock.
        /// </summary>
        public List<string> Envelopes { get; } = [];

        private async Task ServeAsync()
        {
            // Serves one request at a time until the listener stops.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                // Compressed bodies are unpacked, so Envelopes holds readable text for the
                // substring checks.
                Stream body = context.Request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                    : context.Request.InputStream;
                using (var reader = new StreamReader(body, Encoding.UTF8))
                {
                    string envelope = await reader.ReadToEndAsync();
                    lock (Envelopes)
                        Envelopes.Add(envelope);
                }
                // Every request is answered with 200 once its body has been stored.
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Stopping first makes IsListening false, so ServeAsync leaves its loop.
            _listener.Stop();
            _listener.Close();
            // The wait is capped at five seconds, so a stuck loop cannot hang disposal.
            _serving.Wait(TimeSpan.FromSeconds(5));
        }
    }
}
