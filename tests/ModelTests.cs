/*
 * Checks that Clone on EquipmentModel and on NetworkMicModel copies the values into new objects,
 * and that binary serialization of EquipmentModel writes the keys its GetObjectData is expected to
 * add.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using DBTool;
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Builds one piece of equipment with string, date and int fields and two cameras keyed 1
        /// and 2, which both the clone test and the serialization test use.
        /// </summary>
        private static EquipmentModel NewEquipment()
        {
            EquipmentModel source = new EquipmentModel();
            source.EquipmentName = "recorder";
            source.IPAddress = "192.0.2.1";
            source.SummerOnDateTime3 = new DateTime(2020, 3, 1);
            source.Terminal32Camera164 = 164;
            source.CameraList.Add(1, new CameraModel());
            source.CameraList.Add(2, new CameraModel());
            return source;
        }

        [Fact]
        public void EquipmentCloneCopiesValuesWithNewCameras()
        {
            EquipmentModel source = NewEquipment();

            EquipmentModel copy = (EquipmentModel)source.Clone();

            Assert.Equal("recorder", copy.EquipmentName);
            Assert.Equal("192.0.2.1", copy.IPAddress);
            Assert.Equal(new DateTime(2020, 3, 1), copy.SummerOnDateTime3);
            Assert.Equal(164, copy.Terminal32Camera164);
            // The keys match while key 1 holds a different CameraModel object, so the cameras were
            // copied. Removing and replacing entries in the copy while source still has two shows
            // that the dictionary itself is separate as well.
            Assert.Equal(source.CameraList.Keys, copy.CameraList.Keys);
            Assert.NotSame(source.CameraList[1], copy.CameraList[1]);
            copy.CameraList.Remove(2);
            copy.CameraList[1] = new CameraModel();
            Assert.Equal(2, source.CameraList.Count);
        }

        [Fact]
        public void EquipmentSerializesTheKeysOfGetObjectData()
        {
            MemoryStream stream = new MemoryStream();

            new BinaryFormatter().Serialize(stream, NewEquipment());

            // The binary stream is read as UTF-8 only to search it for the member names and the
            // "recorder" value, which appear as readable text among the bytes.
            string written = Encoding.UTF8.GetString(stream.ToArray());
            foreach (string key in new[] { "equipmentId", "summerOnDateTime3", "terminal32Camera164", "cameraList", "equipmentLoginPass", "fourStreamMode", "recorder" })
            {
                Assert.Contains(key, written);
            }
            Assert.Contains(typeof(CameraModel).FullName, written);
            // A null SerializationInfo must be rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => NewEquipment().GetObjectData(null, new StreamingContext()));
        }

        [Fact]
        public void NetworkMicCloneCopiesItsThreeValues()
        {
            NetworkMicModel source = new NetworkMicModel();
            source.NetworkMicId = 7;
            source.LinkageCameraId = 12;
            source.AVTimingRevision = true;

            NetworkMicModel copy = (NetworkMicModel)source.Clone();

            Assert.NotSame(source, copy);
            Assert.Equal(7, copy.NetworkMicId);
            Assert.Equal(12, copy.LinkageCameraId);
            Assert.True(copy.AVTimingRevision);
        }
    }
}
