/*
 * Tests of the --retention-offer start through RetentionRunner.Run() against the billing stand-in
 * on a loopback port, and of the rules it rests on: the e-mail step, the owner cache, the outbox
 * bound and a failed telemetry send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Beltelio.App;
using Beltelio.Core;
using Xunit;

namespace Beltelio.Tests
{
    public class RetentionRunnerTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance keeps parallel or repeated runs from sharing files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "beltelio-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _prefix;
        private readonly HttpListener _stub;

        // Each test gets its own data folder and a stand-in serving _root/offer.json.
        public RetentionRunnerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Beltelio"));
            // Tests write device_id and settings.ini, and read app.log, under _root/Beltelio, the
            // same relative path the program uses under its data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _stub = BillingStub.Program.Start(_prefix, Path.Combine(_root, "offer.json"), Path.Combine(_root, "records"));
            // The trailing newline is trimmed by DeviceIdCache.Load, so telemetry carries
            // "device-1" exactly.
            File.WriteAllText(Path.Combine(_root, "Beltelio", "device_id"), "device-1\n");
        }

        public void Dispose()
        {
            _stub.Stop();
        }

        /// <summary>
        /// Returns an empty string when nothing was recorded, so a Contains or Equal check fails
        /// with an assertion message instead of a file error.
        /// </summary>
        private string Records(string name)
        {
            string path = Path.Combine(_root, "records", name);
            return File.Exists(path) ? File.ReadAllText(path) : String.Empty;
        }

        private void Start(string offer)
        {
            File.WriteAllText(Path.Combine(_root, "Beltelio", "settings.ini"), "ApiUrl=" + _prefix + "\n");
            File.WriteAllText(Path.Combine(_root, "offer.json"), offer);
        }

        [Fact]
        public void AnUnavailableOfferContinuesTheUninstallAndReportsTheFunnel()
        {
            Start("{\"available\":false,\"reason\":\"no_subscription\"}");
            Assert.Equal(RetentionRunner.ExitContinue, RetentionRunner.Run());
            Assert.Contains("retention_skip reason=no_subscription", File.ReadAllText(Path.Combine(_root, "Beltelio", "app.log")));
            string telemetry = Records("telemetry.jsonl");
            Assert.Contains("\"type\":\"uninstall_started\"", telemetry);
            Assert.Contains("\"type\":\"uninstall_offer_skipped\"", telemetry);
            Assert.Contains("\"type\":\"uninstall_completed\"", telemetry);
            Assert.Contains("\"device_id\":\"device-1\"", telemetry);
        }

        [Fact]
        public void KeepAsksForAValidEmailThenAcceptsTheCheckedPeriod()
        {
            Start("{\"available\":true,\"reason\":null,\"offer\":{\"campaign_id\":\"spring\",\"title\":\"Весна\"," +
                "\"periods\":[{\"id\":\"m1\",\"title\":\"Месяц\"},{\"id\":\"m3\",\"title\":\"Три месяца\"}]}}");
            List<string> errors = new List<string>();
            List<string> shown = new List<string>();
            Exception failure = null;
            // Run shows the form on the test thread, so this second thread finds the form and
            // drives it.
            Thread driver = new Thread(delegate ()
            {
                Form form = null;
                try
                {
                    // Polls up to 300 times at 100 ms, about 30 seconds, for a visible form with a
                    // handle.
                    for (int i = 0; i < 300 && form == null; i++, Thread.Sleep(100))
                        form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated);
                    // The clicks must run on the form's thread. A form never found stays null, and
                    // the resulting exception is captured in failure.
                    form.Invoke((MethodInvoker)delegate ()
                    {
                        List<Control> controls = All(form).ToList();
                        Button keep = controls.OfType<Button>().Single(b => b.Text == "Остаться с Beltelio");
                        TextBox email = controls.OfType<TextBox>().Single();
                        // Texts are taken before any click, so they show the title and period
                        // choices as first displayed.
                        shown.AddRange(controls.Where(c => c is Label || c is RadioButton).Select(c => c.Text));
                        // A blank address and one without '@' must each leave the form open with
                        // the address error showing.
                        foreach (string text in new[] { " ", "someone.example" })
                        {
                            email.Text = text;
                            keep.PerformClick();
                            errors.Add(String.Join("|", controls.OfType<Label>().Select(l => l.Text)));
                        }
                        email.Text = "someone@example.org";
                        // The last button is "Три месяца", so the accepted period id must be m3,
                        // not the default m1.
                        controls.OfType<RadioButton>().Last().Checked = true;
                        // With a valid address the click saves it, accepts the offer and closes
                        // the form, which lets Run return.
                        keep.PerformClick();
                    });
                }
                catch (Exception e)
                {
                    failure = e;
                    // Closing the form on failure lets Run return, so driver.Join does not hang.
                    if (form != null) form.Invoke((MethodInvoker)form.Close);
                }
            });
            driver.Start();
            int code = RetentionRunner.Run();
            driver.Join();
            Assert.Null(failure);
            Assert.Equal(RetentionRunner.ExitKeep, code);
            Assert.Contains("Весна", shown);
            Assert.Contains("Месяц", shown);
            Assert.Contains("Три месяца", shown);
            Assert.All(errors, e => Assert.Contains("Укажите адрес", e));
            // Exactly one recorded line shows that the two invalid addresses never reached the
            // service.
            Assert.Equal("{\"email\":\"someone@example.org\"}\n", Records("email.jsonl"));
            Assert.Equal("{\"campaign_id\":\"spring\",\"period_id\":\"m3\"}\n", Records("accept.jsonl"));
            // The expected build and version are the two parts of AppSettings.AppTag,
            // legacy/1.4.136, around the '/'. A null message is serialized as JSON null.
            Assert.Contains("\"type\":\"uninstall_offer_accepted\",\"level\":\"info\",\"message\":null,\"data\":{\"build\":\"legacy\",\"version\":\"1.4.136\",\"campaign_id\":\"spring\"}", Records("telemetry.jsonl"));
        }

        /// <summary>
        /// Depth-first, each parent before its children, so controls nested in inner panels are
        /// found too.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child))
                    yield return inner;
            }
        }

        [Fact]
        public void TheEmailStepIsRequiredOnlyForAPaidReceiptWithoutAUsableAddress()
        {
            // A free purchase needs no step, even when a change was asked for; the next case is
            // the same for no receipt. Then a blank address, a missing '@' and a change request
            // each require the step, while a usable address with no change request does not.
            Assert.False(PaymentForm.EmailStepRequired(true, true, null, true));
            Assert.False(PaymentForm.EmailStepRequired(false, false, null, true));
            Assert.True(PaymentForm.EmailStepRequired(false, true, " ", false));
            Assert.True(PaymentForm.EmailStepRequired(false, true, "someone.example", false));
            Assert.True(PaymentForm.EmailStepRequired(false, true, "a@b.c", true));
            Assert.False(PaymentForm.EmailStepRequired(false, true, "a@b.c", false));
        }

        [Fact]
        public void TheOwnerCacheHoldsOnlyForItsToken()
        {
            string path = Path.Combine(_root, "owner.json");
            TelemetryOwnerCache cache = new TelemetryOwnerCache(path);
            // Before the file exists, Load gives null.
            Assert.Null(cache.Load("token-1"));
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("token-1")).Select(b => b.ToString("x2")));
            File.WriteAllText(path, "{\"token_sha256\":\"" + hash + "\",\"owner\":\"owner-1\"}");
            Assert.Equal("owner-1", cache.Load("token-1"));
            Assert.Null(cache.Load("token-2"));
            // A null token gives null before the file is read.
            Assert.Null(cache.Load(null));
        }

        [Fact]
        public void TheOutboxDropsTheOldestBeyondItsBound()
        {
            BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(Path.Combine(_root, "outbox"));
            // The loop runs for i from 0 to 500, which makes 501 adds. The last add trims one
            // line, dropping {"n":0}, so 500 remain and {"n":1} comes first.
            for (int i = 0; i <= BoundedTelemetryOutbox.MaxEvents; i++)
                outbox.Add("owner-1", "{\"n\":" + i + "}");
            List<string> pending = outbox.Pending("owner-1");
            Assert.Equal(BoundedTelemetryOutbox.MaxEvents, pending.Count);
            Assert.Equal("{\"n\":1}", pending[0]);
            // Each owner has its own file, and a missing file reads as empty.
            Assert.Empty(outbox.Pending("owner-2"));
        }

        [Fact]
        public async Task FlushKeepsItsEventsWhenTheServerFails()
        {
            BoundedTelemetryOutbox outbox = new BoundedTelemetryOutbox(Path.Combine(_root, "outbox"));
            TelemetryClient down = new TelemetryClient(_prefix + "missing", "device-1", "tag") { Enabled = true };
            // Tracked before any outbox exists, so the line waits in memory; the exception is
            // recorded by its type name only.
            down.Track("before_storage", "info", null, null, new InvalidOperationException());
            // With sendPending false, the line only moves into the outbox file.
            await down.InitializeStorageAsync(outbox, "owner-1", false);
            // The failed send leaves the one line in place.
            down.Flush();
            Assert.Single(outbox.Pending("owner-1"));

            TelemetryClient up = new TelemetryClient(_prefix, "device-1", "tag") { Enabled = true };
            // A new client with an empty memory attaches the same outbox, and sendPending flushes
            // the line left by the first client.
            await up.InitializeStorageAsync(outbox, "owner-1", true);
            Assert.Empty(outbox.Pending("owner-1"));
            Assert.Contains("\"type\":\"before_storage\"", Records("telemetry.jsonl"));
            Assert.Contains("\"error\":\"InvalidOperationException\"", Records("telemetry.jsonl"));
        }
    }
}
