/*
 * Tests the tagging core: GCodeBatch transforms, limits and offsets, machine startup and printer
 * heights, settings lookup, BDHelper over LiteDB, JsonHelper against a local HttpListener, the two
 * queues, the processor check and font replacements. The database and HTTP classes implement
 * IDisposable because xUnit builds a new instance for each test, so every test gets its own files
 * or listener and frees them at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using BelbeTra.CNC;
using BelbeTra.VendingMachines.Tagging.Core;
using BelbeTra.VendingMachines.Tagging.Core.Data;
using BelbeTra.VendingMachines.Tagging.Core.Exceptions;
using BelbeTra.VendingMachines.Tagging.Core.Machines;
using BelbeTra.VendingMachines.Tagging.Core.Utils;
using BelbeTra.VendingMachines.Tagging.Objects;
using LiteDB;
using Xunit;

namespace BelbeTra.Tests
{
    public class GCodeBatchTests
    {
        [Fact]
        public void GetPointsFor_InvertedSide_MirrorsXFlipsYDropsRepeatsAndKeepsFirstAnswer()
        {
            // Inverting negates X and mirrors Y within the side's Y range 2 to 10, so y becomes 12
            // minus y: (1,2) gives (-1,10), (4,3) gives (-4,9), (3,10) gives (-3,2); the repeated
            // (1,2) is dropped and the Z-only point passes through unchanged.
            var front = new List<PointD3D> { new PointD3D(1, 2), new PointD3D(1, 2), new PointD3D(4, 3), new PointD3D(z: 5), new PointD3D(3, 10) };
            var batch = new GCodeBatch(front, new List<PointD3D>()) { InvertFront = true };

            var points = batch.GetPointsFor(PrintSide.Front);

            Assert.Equal(new[] { new PointD3D(-1, 10), new PointD3D(-4, 9), new PointD3D(z: 5), new PointD3D(-3, 2) }, points);
            // Turning inversion off afterwards still returns the same list instance, so the first
            // computed result is kept.
            batch.InvertFront = false;
            Assert.Same(points, batch.GetPointsFor(PrintSide.Front));
        }

        [Fact]
        public void LimitsAndTotalRun_CountFromZero()
        {
            // Limits skip null axes, and TotalRun adds each axis's moves starting at zero: X 0 to
            // 1 to 3 is 3, Y 0 to 2 to 10 is 10, Z 0 to 0 to -1 to 0 is 2.
            var batch = new GCodeBatch(new List<PointD3D> { new PointD3D(1, 2, 0), new PointD3D(3, 10, -1), new PointD3D(z: 0) }, new List<PointD3D>());

            Assert.Equal(new PointD3D(1, 2, -1), batch.MinLimitsFront);
            Assert.Equal(new PointD3D(3, 10, 0), batch.MaxLimitsFront);
            Assert.Equal(new PointD3D(3, 10, 2), batch.TotalRunFront);
        }

        [Fact]
        public void CalculateYOffset_CentresYExtentInHeight()
        {
            var batch = new GCodeBatch(new List<PointD3D> { new PointD3D(0, 10, 0), new PointD3D(5, 30, 0) }, new List<PointD3D> { new PointD3D(0, 0, 0), new PointD3D(1, 50, 0) });

            // Each side's offset centres its Y extent in height 50: front spans 10 to 30, so (50 -
            // 20) / 2 - 10 = 5; back spans 0 to 50, so 0.
            batch.CalculateYOffset(new Size(100, 50));

            Assert.Equal(5, batch.FrontYOffset);
            Assert.Equal(0, batch.BackYOffset);
        }

        [Fact]
        public void InvertingSideWithNoPoints_GivesNoPoints()
        {
            var batch = new GCodeBatch(new List<PointD3D> { new PointD3D(1, 2) }, new List<PointD3D>()) { InvertBack = true };

            Assert.Empty(batch.GetPointsFor(PrintSide.Back));
        }
    }

    public class MachineTests
    {
        [Fact]
        public void VirtualStartup_SetsPrinterHeightsThicknessAndCurvePoints()
        {
            var printer = new TagPrinter();
            // The virtual machine sets fixed heights and thickness with no hardware and copies
            // BezierPointsPerCurve from the parameters.
            new PetPrintVirtual(printer).StartupRoutine(new StartupParameters { BezierPointsPerCurve = 8 });

            Assert.Equal(1, printer.EngravingZ);
            Assert.Equal(0, printer.NonEngravingZ);
            Assert.Equal(1, printer.EngravingThickness);
            Assert.Equal(8, printer.BezierPointsPerCurve);
        }

        [Fact]
        public void LiteStartup_OnMissingPort_ThrowsMachineNotConnected()
        {
            var printer = new TagPrinter();
            var parameters = new StartupParameters { CNCComPort = "/dev/ttyMissingCNC", CNCBaudRate = 115200, EngravingPressure = 0.5, BezierPointsPerCurve = 8, EngravingThickness = 1 };

            // The Lite startup wraps the port's IOException in MachineNotConnectedException and
            // leaves the printer marked not connected.
            var error = Assert.Throws<MachineNotConnectedException>(() => new PetPrintLite(printer).StartupRoutine(parameters));

            Assert.IsAssignableFrom<IOException>(error.InnerException);
            Assert.False(printer.IsCNCConnected);
        }

        [Fact]
        public void StartController_OnMissingPort_ThrowsIOException()
        {
            var printer = new TagPrinter();

            // StartController surfaces an IOException or subtype directly and leaves
            // IsControllerConnected false.
            Assert.ThrowsAny<IOException>(() => printer.StartController("/dev/ttyMissingController", 9600));
            Assert.False(printer.IsControllerConnected);
        }

        [Fact]
        public void DefineEngravingZ_AddsPressureToEngravingZOnly()
        {
            var printer = new TagPrinter();

            // On a fresh printer the pressure 0.5 lands on EngravingZ, giving 10.5, while
            // NonEngravingZ stays 8.75.
            printer.DefineEngravingZ(0.5);

            Assert.Equal(10.5, printer.EngravingZ);
            Assert.Equal(8.75, printer.NonEngravingZ);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void ShippedFile_GivesKioskPointsAndNumbers()
        {
            // Kiosk settings come from the shipped settings file; a point setting parses to
            // PointD3D and an unknown name gives null rather than throwing.
            var settings = new PetPrintKiosk(new TagPrinter()).SpecificMachineSettings;

            Assert.Equal(new PointD3D(-5, -5, -2), settings.SettingAsPointD3D("IdlePosition"));
            Assert.Equal(5, settings.SettingAs<double>("DrawerTurnTolerance.Value"));
            Assert.Null(settings.SettingAsPointD3D("NoSuchSetting"));
        }

        [Fact]
        public void SettingAs_ReadsDecimalPointWhateverTheCulture()
        {
            var settings = new SettingsCollection();
            settings.Add(new SettingElement { Name = "DrawerTurnTolerance.Value", Value = "2.5" });
            var current = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");

                // "2.5" still reads as 2.5 under a comma-decimal culture, so SettingAs does not
                // parse with the thread culture.
                Assert.Equal(2.5, settings.SettingAs<double>("DrawerTurnTolerance.Value"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = current;
            }
        }

        [Fact]
        public void TypeWithNoEntry_GivesNull()
        {
            Assert.Null(SettingsUtils.MachineSettingsFor(MachineType.PetPrintVirtual));
        }
    }

    public class BDHelperTests : IDisposable
    {
        /// <summary>
        /// Random names in the temp folder keep each test's databases apart.
        /// </summary>
        private readonly string _local = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-local.db");
        private readonly string _remote = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-remote.db");

        public BDHelperTests()
        {
            // GetLocalDB and GetRemoteDB are static factories, so each constructor repoints them
            // at this test's files; xUnit runs the tests of one class one at a time, so they do
            // not overlap.
            BDHelper.GetLocalDB = () => new LiteDatabase(_local);
            BDHelper.GetRemoteDB = () => new LiteDatabase(_remote);
        }

        public void Dispose()
        {
            File.Delete(_local);
            File.Delete(_remote);
        }

        [Fact]
        public void Engraving_GoesFromInsertedToWaitingToUploaded()
        {
            // Storing only the print time does not make an engraving ready to send; saving the
            // survey does, and marking it uploaded removes it again.
            var id = BDHelper.InsertEngraving("card", "P1", "front", "back", "Arial", "Arial");
            BDHelper.UpdateTimeToPrint(id, 12.5);
            Assert.Empty(BDHelper.GetEngravingsToSend(30));

            BDHelper.SaveSurvey(id, new { Level = 5 });
            var waiting = BDHelper.GetEngravingsToSend(30).Single();
            Assert.Equal(id, waiting.Id);
            Assert.Equal("P1", waiting.ProductId);
            Assert.Equal(12.5, waiting.TimeToPrint);

            BDHelper.SetEngravingAsUploaded(id);
            Assert.Empty(BDHelper.GetEngravingsToSend(30));
        }

        [Fact]
        public void Products_QueriedByTypeFinishingAndCode()
        {
            Assert.True(BDHelper.HasNoProducts());
            BDHelper.InsertProduct(new Product { Id = "B", TagType = "bone", TagFinishing = "gold" });
            BDHelper.InsertProduct(new Product { Id = "A", TagType = "bone", TagFinishing = "gold" });
            BDHelper.InsertProduct(new Product { Id = "C", TagType = "bone" });
            BDHelper.InsertProduct(new Product { Id = "D", TagType = "heart", TagFinishing = "silver" });

            // Only products with both type and finishing match, returned A before B though B was
            // inserted first; C's missing finishing is not listed for bone, type order is not
            // fixed so the test sorts it, and an unknown code gives null.
            Assert.Equal(new[] { "A", "B" }, BDHelper.GetProductsByTypeAndFinishing("bone", "gold").Select(p => p.Id));
            Assert.Equal(new[] { "gold" }, BDHelper.GetTagFinishing("bone"));
            Assert.Equal(new[] { "bone", "heart" }, BDHelper.GetTagTypes().OrderBy(t => t));
            Assert.Equal("silver", BDHelper.GetTagFinishingByProduct("D"));
            Assert.Equal("heart", BDHelper.GetProductByCode("D").TagType);
            Assert.Null(BDHelper.GetTagFinishingByProduct("Z"));
        }

        [Fact]
        public void InsertProductTwice_Throws()
        {
            BDHelper.InsertProduct(new Product { Id = "A" });

            // Id acts as the key, so a second insert with the same Id throws LiteException.
            Assert.Throws<LiteException>(() => BDHelper.InsertProduct(new Product { Id = "A" }));
        }
    }

    public class JsonHelperTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;

        public JsonHelperTests()
        {
            // Binding port 0 makes the system pick a free port, and the probe is stopped so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();

            _listener.Prefixes.Add(_url);
            _listener.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Answers one request with the status and body given, and hands back the request's body.
        /// </summary>
        private Task<string> Answer(int status, string body)
        {
            // GetContext blocks until a request comes, so it runs on the thread pool while the
            // test thread sends the request; the body is read before answering so the test can
            // check what was posted.
            return Task.Run(() =>
            {
                var context = _listener.GetContext();
                var received = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = status;
                var data = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                return received;
            });
        }

        [Fact]
        public async Task PostJSON_SendsBodyAndReadsAnswer()
        {
            var server = Answer(200, "{\"id\":7,\"name\":\"tag\"}");

            var answer = JsonHelper.PostJSON<Dictionary<string, object>>(_url + "engravings", "{\"card\":\"123\"}");

            Assert.Equal("{\"card\":\"123\"}", await server);
            // Whole JSON numbers come back as long, hence 7L.
            Assert.Equal(7L, answer["id"]);
            Assert.Equal("tag", answer["name"]);
        }

        [Fact]
        public void NoContentAnswer_ThrowsHttpException()
        {
            // A 204 with an empty body makes GetRequestAsJSON throw HttpException carrying that
            // status code.
            Answer(204, string.Empty);

            var error = Assert.Throws<HttpException>(() => JsonHelper.GetRequestAsJSON<object>(_url));
            Assert.Equal(204, error.GetHttpCode());
        }

        [Fact]
        public void GetResponseNoException_HandsBackNotFound()
        {
            Answer(404, "missing");

            // GetResponseNoException hands back the 404 response for inspection instead of
            // throwing.
            using (var response = JsonHelper.CreateRequest(_url, "GET", "application/json").GetResponseNoException())
            {
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
        }
    }

    public class QueueTests
    {
        [Fact]
        public void EventQueue_RunsInOrderOnItsThreadUntilShutdown()
        {
            var queue = new EventQueue();
            var runner = new Thread(queue.Run);
            runner.Start();
            var order = new List<int>();
            var access = new List<bool>();

            for (var i = 0; i < 3; i++)
            {
                // Order is checked right after the loop with no waiting, so Invoke returns only
                // once the action has run on the queue's thread, where CheckAccess is true; on the
                // test thread it is false.
                queue.Invoke(new Action<int>(n => { order.Add(n); access.Add(queue.CheckAccess()); }), i);
            }

            Assert.Equal(new[] { 0, 1, 2 }, order);
            Assert.All(access, Assert.True);
            Assert.False(queue.CheckAccess());

            // InvokeShutdown makes Run return, so the thread ends within the 5 s join.
            queue.InvokeShutdown();
            Assert.True(runner.Join(5000));
        }

        [Fact]
        public void ThreadSafeQueue_LockHoldsOutEnqueueUntilDisposed()
        {
            var queue = new ThreadSafeQueue<int>();
            Thread writer;

            using (var locked = queue.Lock())
            {
                // While the lock handle is held, Enqueue blocks: the writer is still running after
                // 300 ms and the queue is empty; disposing the handle lets it finish, and a new
                // lock dequeues the 1.
                writer = new Thread(() => queue.Enqueue(1));
                writer.Start();

                Assert.False(writer.Join(300));
                Assert.Equal(0, locked.Count);
            }

            Assert.True(writer.Join(5000));
            using (var locked = queue.Lock())
            {
                Assert.Equal(1, locked.Dequeue());
            }
        }
    }

    public class Win32UtilsTests
    {
        private static readonly Win32Utils.SystemInfo Current = new Win32Utils.SystemInfo(3.2f, 4, 8, string.Empty, 8) { ProcessorName = "Intel(R) Core(TM) i5-7400" };

        [Fact]
        public void IsCPUVideoEnable_WhenEveryFieldIsEnough()
        {
            // The first call's values are all at or below Current's; raising the last to 16, above
            // Current's 8, makes the check fail.
            Assert.True(Win32Utils.isCPUVideoEnable(new Win32Utils.SystemInfo(2.0f, 2, 4, "celeron,atom", 4), Current));
            Assert.False(Win32Utils.isCPUVideoEnable(new Win32Utils.SystemInfo(2.0f, 2, 4, "celeron", 16), Current));
        }

        [Fact]
        public void IsCPUVideoEnable_RejectsProcessorByName()
        {
            // A rejected name matches the processor name even with different casing.
            Assert.False(Win32Utils.isCPUVideoEnable(new Win32Utils.SystemInfo(2.0f, 2, 4, "celeron, CORE(TM) i5", 4), Current));
        }

        [Fact]
        public void IsCPUVideoEnable_SkipsBlankRejectedNames()
        {
            // Blank entries among the rejected names are skipped, so they do not reject this
            // processor.
            Assert.True(Win32Utils.isCPUVideoEnable(new Win32Utils.SystemInfo(2.0f, 2, 4, " ,,celeron", 4), Current));
        }
    }

    public class FontReplacementListTests
    {
        [Fact]
        public void SetReplacements_SkipsEntriesWithoutOrStartingWithColon()
        {
            var list = new FontReplacementList();

            // Each entry splits at its first colon into name and replacement; entries without a
            // colon or with nothing before it are dropped, so "Old:New:Style" maps Old to
            // New:Style.
            list.SetReplacements(new[] { "Arial:Roboto", "NoColon", ":Leading", "Old:New:Style" });

            Assert.Equal(2, list.Count);
            Assert.Equal("Roboto", list["Arial"]);
            Assert.Equal("New:Style", list["Old"]);
        }
    }
}
