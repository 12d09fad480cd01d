/*
 * Starts the service against a simulated controller registered as group 1, with settings stored in
 * DNASettings. It checks that the stored values replace the static defaults, that the command
 * queue folder and a startup event appear, and that Stop sends the controller a Disconnect and
 * writes the expected log lines.
 */
using System.IO;
using Veldadex.Controller;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Xunit;

namespace VeldadexTests
{
    public class ServiceTests
    {
        [Fact]
        public void StartTakesStoredSettingsOverDefaultsAndStopShutsDown()
        {
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            HostFolder.Sql($"INSERT INTO [Veldadex.Groups] (Id, Description, IPPrimary, PortPrimary) VALUES (1, 'Tower', '127.0.0.1', {gcb.Port})");
            HostFolder.Sql("INSERT INTO DNASettings VALUES ('VELDADEX', 'HeartBeatFreqMs', 500), ('VELDADEX', 'IgnoreHeartBeats', 1), ('VELDADEX', 'AutoHeartBeat', 2)");
            // Preset to 99 so the later check of 8 shows Start replaces the value; no stored
            // setting is given for it.
            VeldadexGroup.KgcHeartBeatSeconds = 99;

            var service = new global::VeldadexService.VeldadexService();
            // Start returns a task; Result blocks until it finishes.
            Assert.True(service.Start().Result);

            Assert.Equal(500, VeldadexGroup.HeartBeatFreqMs);
            Assert.True(VeldadexGroup.IgnoreHeartBeats);
            // The stored value 2 reads back as false.
            Assert.False(VeldadexGroup.AutoHeartBeat);
            Assert.Equal(8, VeldadexGroup.KgcHeartBeatSeconds);
            Assert.True(Directory.Exists(Path.Combine(host.Folder, "queues", "veldadex.commands")));
            host.WaitForQueue("veldadex.events", e => e.Contains("<EventIndex>1903</EventIndex>"));

            Assert.True(service.Stop());
            // Stopping sends the controller a Disconnect whose reason is NormalShutDown.
            Assert.Equal(DisconnectReason.NormalShutDown, gcb.WaitFor<Disconnect>().Reason);
            var log = File.ReadAllText(Path.Combine("Contoso Security", "Veldadex", "Log Files", "Veldadex.sil"));
            Assert.Contains("Updating Database Tables", log);
            Assert.Contains("HeartBeatFreqMs: 500", log);
            Assert.Contains("Releasing Driver Mutex", log);
            Assert.Contains("Message Queues Shut Down", log);
        }
    }
}
