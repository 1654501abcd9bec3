using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NUnit.Framework;
using SimpleInjector;

namespace PelsaRix
{
    /// <summary>
    /// J16 demo mode and the bundled firmware at start, with the real DroidFileAccessHelper reading
    /// the Android stand-in's assets (the test output's assets/) into a personal folder of its own.
    /// </summary>
    [TestFixture]
    public class DemoModeTests : UnitTestBase
    {
        string personalFolder;
        string previousDocumentsDir;

        public override void RegisterDIAssets()
        {
            base.RegisterDIAssets();
            container.Register<IFileAccessHelper, DroidFileAccessHelper>(Lifestyle.Singleton);
            // App.Setup builds the main page, which UnitTestBase registers nothing for.
            container.Register<IScreenMetrics>(() => new ScreenMetrics(Android.App.Application.Context), Lifestyle.Singleton);
        }

        [SetUp]
        public void SetUp()
        {
            previousDocumentsDir = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
            // "demo" in the personal path must not send the firmware lookup to the assets root.
            personalFolder = Path.Combine(Path.GetTempPath(), "demomode-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(personalFolder);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", personalFolder);
            try { _ = Android.App.Application.Context; }
            catch (InvalidOperationException) { new Android.App.Application(); }
            SetUpContainerWithCurrentOrganization();
        }

        [TearDown]
        public void TearDown()
        {
            container.GetInstance<DemoService>().Disable().Wait();
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", previousDocumentsDir);
            Directory.Delete(personalFolder, true);
        }

        [Test]
        public async Task EnableMakesTheDemoOrganizationCurrentWithItsFleetMovedToNow()
        {
            Assert.That(await container.GetInstance<DemoService>().Enable(true), Is.True);

            Assert.That(AppStateHolder.LatestOrganizationId, Is.EqualTo(DemoOrganizationHandles.DemoOrganizationId));
            Assert.That(AppStateHolder.LatestUserSession.Email, Is.EqualTo("demo@example.com"));
            // The demo handles outlive the session change that Enable itself makes.
            Assert.That(container.GetInstance<OrganizationHandlesRepository>().FindCurrent().SyncEngine, Is.InstanceOf<DemoOrgSyncEngine>());

            var batteries = await container.GetInstance<BatteryRepository>().FindAll();
            Assert.That(batteries.Select(b => b.Identifier).OrderBy(i => i),
                Is.EqualTo(new[] { "Demo Battery 1", "Demo Battery 2", "Demo Battery 3", "Demo Battery 4" }));
            Assert.That(batteries.Count(b => b.BatteryTrackerSerial == "DM01"), Is.EqualTo(1));

            // Tasks due on the demo epoch (2017-04-03) are due now.
            var tasks = await container.GetInstance<MaintenanceTaskRepository>().FindAll();
            Assert.That(tasks.Min(t => t.DueDate), Is.EqualTo(DateTime.UtcNow).Within(TimeSpan.FromMinutes(5)));
        }

        [Test]
        public async Task DisableRemovesTheDemoFleet()
        {
            var demo = container.GetInstance<DemoService>();
            await demo.Enable(true);

            Assert.That(await demo.Disable(), Is.True);

            Assert.That(await container.GetInstance<BatteryRepository>().FindAll(), Is.Empty);
        }

        [Test]
        public async Task ResetBeforeEnableDoesNothing()
        {
            Assert.That(await container.GetInstance<DemoService>().Reset(), Is.True);
        }

        [Test]
        public async Task StartTakesTheBundledFirmwareAsTheDefaultVersion()
        {
            // SetUpContainerWithCurrentOrganization stored 0.17.0 as the default; the bundled image wins.
            Xamarin.Forms.Forms.Init(Android.App.Application.Context, null);

            await new App(container).Setup();

            Assert.That(AppStateHolder.LatestLatestGenerallyAvailableFirmwareVersion, Is.EqualTo("0.19.0"));
        }
    }
}
