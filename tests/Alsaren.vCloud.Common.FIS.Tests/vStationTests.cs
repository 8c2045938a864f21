/*
 * Tests uploading vid files from a vStation to a box server reached at 127.0.0.1. One test targets
 * the fixture's box and checks the received bytes, the status events and the local clean-up. The
 * other targets a free port with nothing listening, and checks that the record is kept in a Failed
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Common.FIS.vStation;
using VCloudServer;
using Xunit;

namespace Alsaren.vCloud.Common.FIS.Tests
{
    [Collection("server")]
    public class vStationTests
    {
        private readonly ServerFixture _fixture;

        public vStationTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private string WriteVid(string name, int size)
        {
            var path = Path.Combine(_fixture.WorkFolder, name);
            // Each byte is (i*7+size) truncated to a byte, so files of different sizes differ. For
            // size 1000, the bytes start 232, 239, 246.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + size)).ToArray());
            return path;
        }

        [Fact]
        public void UploadsTwoVidFilesToTheBox()
        {
            var box = _fixture.Server.VStation;
            var station = new vStationCreator().CreatevStation("127.0.0.1", box.Port.ToString(), 5);
            var changes = new List<(string, ScanDataChangeType, UploadStatus)>();
            station.vStationVidDataChanged += (s, e) => changes.Add((e.vStationVidData.Id, e.ChangeType, e.vStationVidData.Status));
            Assert.True(station.TestConnection());

            var first = station.CreatevStationVidData(WriteVid("a.vid", 1000), UploadStatus.Idle);
            var second = station.CreatevStationVidData(WriteVid("b.vid", 3000), UploadStatus.Idle);
            // Creating a record copies the vid to a store path of its own.
            Assert.True(File.Exists(first.StoreFilePath));
            // The box is shared, so only files received after this count are compared.
            var before = box.ReceivedFiles.Count;
            station.UploadFiles(new[] { first, second });

            var received = box.ReceivedFiles.Skip(before).ToList();
            // Files arrive at the box in the order they were passed to UploadFiles.
            Assert.Equal(File.ReadAllBytes(first.VidFilePath), received[0]);
            Assert.Equal(File.ReadAllBytes(second.VidFilePath), received[1]);
            Assert.All(new[] { first, second }, d => Assert.Equal(UploadStatus.Uploaded, d.Status));
            // After a successful upload the store copy is deleted and the record is dropped.
            Assert.False(File.Exists(first.StoreFilePath));
            Assert.Empty(station.GetvStationVidDatas());
            Assert.Contains((first.Id, ScanDataChangeType.Added, UploadStatus.Idle), changes);
            Assert.Contains((second.Id, ScanDataChangeType.Removed, UploadStatus.Uploaded), changes);
            station.Dispose();
        }

        [Fact]
        public void ABoxThatIsNotThereFailsTheUploadAndKeepsTheRecord()
        {
            // FreePort gives a port with nothing listening, so the connection test fails.
            var station = new vStationCreator().CreatevStation("127.0.0.1", StandInServer.FreePort().ToString(), 2);
            Assert.False(station.TestConnection());

            var data = station.CreatevStationVidData(WriteVid("c.vid", 500), UploadStatus.Idle);
            station.UploadFiles(new[] { data });

            Assert.Equal(UploadStatus.Fail, data.Status);
            // A failed record's store file is moved into a folder named "Failed" and kept there.
            Assert.Equal("Failed", Path.GetFileName(Path.GetDirectoryName(data.StoreFilePath)));
            Assert.True(File.Exists(data.StoreFilePath));
            Assert.Contains(data, station.GetvStationVidDatas());
            // Deleting the record removes its kept file before the station is disposed.
            data.Delete();
            station.Dispose();
        }
    }
}
