/*
 * Checks lower-level networking rules. It round-trips every value kind through HawkNetWriter and
 * HawkNetReader, checks message batching per receiver up to a byte limit, and checks that a
 * message a host sends to itself is handled locally. The round trip needs no network. The other
 * two tests host a real session and compare the manager's packet counters before and after
 * sending. The reader keeps a bit position, so values must be read back in the order they were
 * written and with the same widths.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using Xunit;

namespace Game.Tests.Networking
{
    [Collection("Networking")]
    public class RuleTests
    {
        [Fact]
        public void WriterAndReaderRoundTripPlainPackedAndCompressedValues()
        {
            Guid guid = Guid.NewGuid();
            var writer = new HawkNetWriter();
            // The second argument is a width that ReadByte(2) must repeat when reading; the value
            // 3 fits in it.
            writer.Write((byte)3, 2);
            writer.Write(true);
            writer.Write((byte)200);
            writer.Write((short)-1234);
            writer.Write(123456789u);
            writer.Write(-42);
            writer.Write(ulong.MaxValue - 5);
            writer.Write(3.25f);
            writer.Write("wobbly ü");
            // A null string comes back as null, not as an empty string.
            writer.Write((string)null);
            writer.Write(guid);
            writer.Write(new Vector3(1.5f, -2f, 3f));
            writer.Write(new Quaternion(0, 0.7071068f, 0, 0.7071068f));
            writer.Write(new Color(0.1f, 0.2f, 0.3f, 1f));
            // Packed 127 must take exactly 8 bits, which is checked with BitPosition below; 300
            // and ulong.MaxValue need only round-trip.
            writer.WritePackedUInt32(127);
            writer.WritePackedUInt32(300);
            writer.WritePackedUInt64(ulong.MaxValue);
            writer.Write(new byte[] { 9, 8, 7 });
            writer.WriteMask(true, false, true, false, false, false, false, true);
            // Compressed values are lossy, so their reads use tolerances: ±2/62 for input, ±3
            // degrees for the angle, 0.01 for a world position and 0.1 for a local one.
            writer.WriteCompressedInput(0.5f);
            writer.WriteCompressedAngle(90f);
            writer.WriteCompressedPosition(new Vector3(100.25f, -20.5f, 1999f));
            // Passing true selects the local-position form, which the reader must match with
            // ReadCompressedPosition(true).
            writer.WriteCompressedPosition(new Vector3(1.2f, -3.4f, 9.9f), true);
            writer.Write((IHawkMessage)new HawkVector3Type(new Vector3(7, 8, 9)));

            var reader = new HawkNetReader(writer.ToArray());
            Assert.Equal(3, reader.ReadByte(2));
            Assert.True(reader.ReadBoolean());
            Assert.Equal(200, reader.ReadByte());
            Assert.Equal(-1234, reader.ReadInt16());
            Assert.Equal(123456789u, reader.ReadUInt32());
            Assert.Equal(-42, reader.ReadInt32());
            Assert.Equal(ulong.MaxValue - 5, reader.ReadUInt64());
            Assert.Equal(3.25f, reader.ReadSingle());
            Assert.Equal("wobbly ü", reader.ReadString());
            Assert.Null(reader.ReadString());
            Assert.Equal(guid, reader.ReadGUID());
            Assert.Equal(new Vector3(1.5f, -2f, 3f), reader.ReadVector3());
            // Only one component of the quaternion and one of the colour are compared, and each
            // must match exactly.
            Assert.Equal(0.7071068f, reader.ReadQuaternion().y);
            Assert.Equal(0.2f, reader.ReadColor().g);
            int before = reader.BitPosition;
            Assert.Equal(127u, reader.ReadPackedUInt32());
            // The BitPosition difference is the number of bits the packed 127 took up.
            Assert.Equal(8, reader.BitPosition - before);
            Assert.Equal(300u, reader.ReadPackedUInt32());
            Assert.Equal(ulong.MaxValue, reader.ReadPackedUInt64());
            Assert.Equal(new byte[] { 9, 8, 7 }, reader.ReadBytesAndSize().ToArray());
            reader.ReadMask(out bool b0, out bool b1, out bool b2, out bool b3, out bool b4, out bool b5, out bool b6, out bool b7);
            Assert.True(b0 && !b1 && b2 && !b3 && !b4 && !b5 && !b6 && b7);
            Assert.InRange(reader.ReadCompressedSingleInput(), 0.5f - 2f / 62, 0.5f + 2f / 62);
            Assert.InRange(reader.ReadCompressedAngle(), 90f - 3f, 90f + 3f);
            Vector3 world = reader.ReadCompressedPosition();
            Assert.True(Vector3.Distance(world, new Vector3(100.25f, -20.5f, 1999f)) < 0.01f);
            Vector3 local = reader.ReadCompressedPosition(true);
            Assert.True(Vector3.Distance(local, new Vector3(1.2f, -3.4f, 9.9f)) < 0.1f);
            Assert.Equal(new Vector3(7, 8, 9), reader.ReadHawkMessage<HawkVector3Type>().value);
            // All written values have been read, so fewer than 32 bits remain and one more UInt32
            // read must throw EndOfStreamException.
            Assert.Throws<System.IO.EndOfStreamException>(() => reader.ReadUInt32());
        }

        [Fact]
        public void MessagesAreBatchedPerReceiverUpToTheMtu()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            var (host, client, port) = NetTest.HostAndJoin();
            try
            {
                // Records the payload size of each message the client receives, in arrival order.
                var received = new List<int>();
                client.onMessageRecieved += (sender, id, data) => received.Add(data.Count);
                // The counters are read only after these frames, so the checks below count only
                // the sends made in this test.
                NetTest.PumpFrames(5);
                ulong batchedBefore = host.GetTotalReliablePacketsBatched();
                ulong sentBefore = host.GetTotalReliablePacketsSent();

                // 1500-byte payloads travel as 1503-byte envelopes: two fit a 3600-byte batch, the
                // third makes it send the full batch and start a new one.
                for (int i = 0; i < 3; i++)
                {
                    host.HawkSendMessageOthers(HawkDeliveryMethod.Reliable, 150, new ArraySegment<byte>(new byte[1500]));
                }
                // Worked through: two envelopes take 3006 bytes, which fits in 3600. A third would
                // make 4509, so that send flushes the first two as one packet. All three count as
                // batched, but only one packet has gone out.
                Assert.Equal(batchedBefore + 3, host.GetTotalReliablePacketsBatched());
                Assert.Equal(sentBefore + 1, host.GetTotalReliablePacketsSent());

                // A packet of the MTU or more is never batched.
                host.HawkSendMessageOthers(HawkDeliveryMethod.Reliable, 151, new ArraySegment<byte>(new byte[3600]));
                // The 3600-byte payload goes out on its own at once. The sent count rises to 2
                // while the batched count stays at 3.
                Assert.Equal(batchedBefore + 3, host.GetTotalReliablePacketsBatched());
                Assert.Equal(sentBefore + 2, host.GetTotalReliablePacketsSent());

                Assert.True(NetTest.Pump(() => received.Count == 4));
                // The flushed batch arrives first with its two payloads, then the large direct
                // packet, then the third 1500-byte payload once its batch is sent.
                Assert.Equal(new[] { 1500, 1500, 3600, 1500 }, received.ToArray());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(client, host);
            }
        }

        [Fact]
        public void MessageToMeIsHandledOnceLocally()
        {
            EngineLoop.Reset();
            NetTest.CaptureErrors();
            var manager = NetTest.NewManager("Host", "HostPlayer");
            try
            {
                // Hosting with no client is enough, because the message goes from the host's
                // connection to itself.
                manager.HostServer(4, NetTest.FreePort());
                var received = new List<HawkConnection>();
                manager.onMessageRecieved += (sender, id, data) => received.Add(sender);
                HawkConnection me = manager.GetMe();

                // Sender and receiver are both the host's own connection. The message must be
                // handled exactly once, with that connection as sender, and both packet counters
                // must stay at zero.
                manager.HawkSendMessage(HawkDeliveryMethod.Reliable, 160, new ArraySegment<byte>(new byte[] { 1 }), me, me);
                // Three frames give any duplicate or network copy time to show up before the
                // counts are checked.
                NetTest.PumpFrames(3);

                Assert.Single(received);
                Assert.Same(me, received[0]);
                Assert.Equal(0ul, manager.GetTotalPacketsSent());
                Assert.Equal(0ul, manager.GetTotalPacketsBatched());
                Assert.Empty(NetTest.Errors);
            }
            finally
            {
                NetTest.Shutdown(manager);
            }
        }
    }
}
