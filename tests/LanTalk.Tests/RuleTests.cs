/*
 * These tests check three core pieces directly, without the window: how ChatSocket frames packets
 * on a stream, whether the UserManager store keeps every field through a save and reload, and
 * whether SettingService keeps equal keys in different sections apart after saving and
 * re-initializing. The tests change the shared singletons in place, so what they see depends on
 * what those instances already hold.
 */
using System;
using System.IO;
using System.Net;
using LanTalk.Core;
using Netis.Core.Services;
using Xunit;

namespace LanTalk.Tests
{
    public partial class ProgramTests
    {
        [Fact]
        public void R01_ChatSocketRoundTripsAPacketAndRefusesOtherTypes()
        {
            // Two packets go back to back into one stream, and the second has no type name and no
            // metadata. The reader must therefore find packet boundaries by itself and cope with
            // an empty body. The response text holds markup-special characters, so an exact match
            // after reading shows they survive serialization.
            MemoryStream wire = new MemoryStream();
            ResponsePacket sent = new ResponsePacket { From = "bob", To = "alice", Response = "<hi & bye>" };
            new ChatSocket(ChatCommand.PrivateMessage, sent.GetType().AssemblyQualifiedName, sent).Write(wire);
            new ChatSocket(ChatCommand.ServerDisconnect, null, null).Write(wire);
            // Rewind the stream so Read starts at the first packet and not at the end.
            wire.Position = 0;

            ChatSocket read = ChatSocket.Read(wire);
            Assert.Equal(ChatCommand.PrivateMessage, read.Command);
            ResponsePacket got = Assert.IsType<ResponsePacket>(read.Metadata);
            Assert.Equal(new[] { "bob", "alice", "<hi & bye>" }, new[] { got.From, got.To, got.Response });
            // The bare packet reads back with null metadata rather than failing.
            Assert.Null(ChatSocket.Read(wire).Metadata);

            // Build a third packet by hand in the same layout: an int command, a type name, then
            // the payload. Its type is not a packet type. BinaryWriter writes each string with a
            // length prefix.
            long other = wire.Position;
            BinaryWriter writer = new BinaryWriter(wire);
            writer.Write((int)ChatCommand.Message);
            writer.Write(typeof(Version).AssemblyQualifiedName);
            writer.Write("<Version />");
            wire.Position = other;
            // Read refuses a payload whose declared type is not one it accepts.
            Assert.Throws<InvalidDataException>(() => ChatSocket.Read(wire));
            // Read then returns null, not a second exception, so the refused packet is not left on
            // the stream to be read again.
            Assert.Null(ChatSocket.Read(wire));
        }

        [Fact]
        public void R02_UserStoreSavesAndLoadsEveryField()
        {
            UserManager users = UserManager.Instance;
            // The timestamp has whole seconds, so the exact equality checks below pass only if the
            // store keeps at least second precision.
            DateTime seen = new DateTime(2025, 5, 6, 7, 8, 9);
            users.Users["zed"] = new UserData { Pwd = "cipher", LastIp = IPAddress.Parse("192.0.2.7"), LastSeen = seen, Registered = seen.AddDays(-1) };
            users.Save();
            // Emptying the in-memory map makes every value checked below come from Load.
            users.Users.Clear();
            users.Load();
            UserData zed = users.Users["zed"];
            Assert.Equal("cipher", zed.Pwd);
            Assert.Equal(IPAddress.Parse("192.0.2.7"), zed.LastIp);
            Assert.Equal(seen, zed.LastSeen);
            Assert.Equal(seen.AddDays(-1), zed.Registered);
            // An entry that was already in the store also comes back, so Save writes the whole map
            // and not just the newly added user.
            Assert.NotNull(users.Users["bob"]);
            // Remove the test user and save again so the store does not keep it.
            users.Remove("zed");
            users.Save();
        }

        [Fact]
        public void R03_SettingsKeepSectionsApartAcrossARestart()
        {
            SettingService settings = SettingService.Instance;
            // The same key is stored in two sections, and each holds a value of a different type.
            settings.SetSetting("Shared", 1, "TestA");
            settings.SetSetting("Shared", "two", "TestB");
            settings.SaveSettingsToFile();
            // Initialize re-reads the saved file, so the reads below test the file and not only
            // memory.
            settings.Initialize();
            Assert.Equal(1, settings.GetSetting("Shared", 0, "TestA"));
            Assert.Equal("two", settings.GetSetting("Shared", "", "TestB"));
            // The stored text cannot become the int type of the default, so GetSetting returns the
            // default, 5.
            Assert.Equal(5, settings.GetSetting("Shared", 5, "TestB"));
            // A key that is not present returns the given default.
            Assert.True(settings.GetSetting("Missing", true, "TestA"));
        }
    }
}
