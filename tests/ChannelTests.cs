/*
 * Runs CMultiChannelProtocol and CFrameworkInterface over two connected CMessageLink ends, where
 * each sent message is serialized and queued for the other end. The first test has a
 * CFrameworkChannelDeviceStub answer the host interface. The second test puts a protocol on both
 * ends and checks delivery per channel, messages larger than the MTU, channel ownership, timeouts
 * and a blocking receive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class ChannelTests
{
    private static CMultiChannelProtocol CreateProtocol(ICommunicationChannel p_Link)
    {
        CMultiChannelProtocol l_Protocol = new CMultiChannelProtocol();
        Assert.Equal(PROTOCOL_RESULT.OK, l_Protocol.Create(p_Link));
        return l_Protocol;
    }

    /// <summary>
    /// Each acquired channel gets its own created CFrameworkMessageFactory and a 2000 timeout, so a
    /// receive that never gets a message returns an error instead of hanging the run.
    /// </summary>
    private static ICommunicationChannel AcquireChannel(CMultiChannelProtocol p_Protocol, ushort p_ID)
    {
        ICommunicationChannel l_Channel;
        Assert.Equal(PROTOCOL_RESULT.OK, p_Protocol.AcquireCommunicationChannel(p_ID, out l_Channel));
        CFrameworkMessageFactory l_Factory = new CFrameworkMessageFactory();
        l_Factory.Create();
        l_Channel.SetMessageFactory(l_Factory);
        l_Channel.SetTimeout(2000);
        return l_Channel;
    }

    [Fact]
    public void FrameworkInterfaceTalksToTheDevice()
    {
        CMessageLink l_HostLink, l_DeviceLink;
        // The link refuses any frame over 256 bytes with ERR_SEND_MESSAGE_TX, so the 600-byte
        // description below can pass only if it crosses in several frames.
        CMessageLink.CreatePair(256, out l_HostLink, out l_DeviceLink);
        byte[] l_Serial = Encoding.ASCII.GetBytes("1234AG500042");
        new CFrameworkChannelDeviceStub(l_DeviceLink, FRAMEWORK_ACK_RESPONSE.CURRENT_APPLICATION,
            new Dictionary<FRAMEWORK_REQUEST, byte[]> { { FRAMEWORK_REQUEST.GET_SERIAL_NUMBER, l_Serial } });

        CFrameworkInterface l_Interface = new CFrameworkInterface();
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.Create(CreateProtocol(l_HostLink)));

        byte[] l_Data;
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.ReadData(FRAMEWORK_REQUEST.GET_SERIAL_NUMBER, out l_Data));
        Assert.Equal(l_Serial, l_Data);
        // The bytes count up from 0 and wrap at 256, so index 300 holds 44, and a piece put in the
        // wrong place shows up as a mismatch.
        byte[] l_Description = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.WriteData(FRAMEWORK_REQUEST.SET_DEVICE_DESCRIPTION, l_Description));
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.ReadData(FRAMEWORK_REQUEST.GET_DEVICE_DESCRIPTION, out l_Data));
        Assert.Equal(l_Description, l_Data);

        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.Ping());
        FRAMEWORK_ACK_RESPONSE l_Application;
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.GetCurrentApplication(out l_Application));
        Assert.Equal(FRAMEWORK_ACK_RESPONSE.CURRENT_APPLICATION, l_Application);
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.StartBootloader());
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.OK, l_Interface.GetCurrentApplication(out l_Application));
        Assert.Equal(FRAMEWORK_ACK_RESPONSE.CURRENT_BOOTLOADER, l_Application);

        // The device stub was given no firmware version, so this request is expected to return
        // ERR_NOT_SUPPORTED with a null out value.
        Assert.Equal(FRAMEWORK_INTERFACE_RESULT.ERR_NOT_SUPPORTED, l_Interface.ReadData(FRAMEWORK_REQUEST.GET_FIRMWARE_VERSION, out l_Data));
        Assert.Null(l_Data);
    }

    [Fact]
    public void ChannelsCarryLongMessagesToTheirOwnEnd()
    {
        CMessageLink l_Link1, l_Link2;
        // A 128-byte MTU against a 3000-byte payload forces the message through many frames.
        CMessageLink.CreatePair(128, out l_Link1, out l_Link2);
        CMultiChannelProtocol l_Sender = CreateProtocol(l_Link1);
        CMultiChannelProtocol l_Receiver = CreateProtocol(l_Link2);
        ICommunicationChannel l_Send1 = AcquireChannel(l_Sender, 1), l_Send2 = AcquireChannel(l_Sender, 2);
        ICommunicationChannel l_Receive1 = AcquireChannel(l_Receiver, 1), l_Receive2 = AcquireChannel(l_Receiver, 2);

        CCRC32 l_Crc = new CCRC32();
        l_Crc.Create();
        CFrameworkMessageData l_Data = new CFrameworkMessageData();
        l_Data.Create(l_Crc);
        l_Data.GetDataBuffer().AllocateBuffer(3000);
        // Each byte is i times 3, cut to a byte: for example, i = 100 gives 300, which is stored
        // as 44.
        byte[] l_Payload = Enumerable.Range(0, 3000).Select(i => (byte)(i * 3)).ToArray();
        l_Payload.CopyTo(l_Data.GetDataBuffer().GetBuffer(), 0);
        l_Data.SetValidData(3000);
        CFrameworkMessageCommand l_Command = new CFrameworkMessageCommand();
        l_Command.Create((ushort)FRAMEWORK_TYPE.REQUEST, l_Crc);
        l_Command.SetCommand((ushort)FRAMEWORK_REQUEST.PING);

        // Two lone channel-1 segments, at offset 0 and at 100 bytes before the end, go straight
        // onto the raw link. The channel-1 receive below must still yield exactly l_Data.
        CMultiChannelMessage l_Segment = new CMultiChannelMessage();
        l_Data.Serialize(l_Segment.GetPayload());
        foreach (int l_Offset in new[] { 0, l_Data.GetSizeSerialized() - 100 })
        {
            l_Segment.Create(1, l_Offset, 100);
            Assert.Equal(COMMUNICATION_RESULT.OK, l_Link1.SendMessage((CMessage)l_Segment.Clone()));
        }
        // A command that was never created is expected to be refused.
        Assert.NotEqual(COMMUNICATION_RESULT.OK, l_Send1.SendMessage(new CFrameworkMessageCommand()));
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Send1.SendMessage(l_Data));
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Send2.SendMessage((CMessage)l_Command.Clone()));
        CMessage l_Received;
        // Channel 2 is read before channel 1 even though it was sent later, so each channel is
        // expected to deliver on its own.
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Receive2.RecvMessage(out l_Received));
        Assert.Equal((ushort)FRAMEWORK_REQUEST.PING, ((CFrameworkMessageCommand)l_Received).GetCommand());
        Assert.Equal(CRC32MESSAGE_RESULT.OK, ((CFrameworkMessageCommand)l_Received).Verify(l_Crc));
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Receive1.RecvMessage(out l_Received));
        CFrameworkMessageData l_ReceivedData = (CFrameworkMessageData)l_Received;
        Assert.Equal(CRC32MESSAGE_RESULT.OK, l_ReceivedData.Verify(l_Crc));
        // Only the first GetValidData bytes are compared, because the buffer may be longer than
        // its valid data.
        Assert.Equal(l_Payload, l_ReceivedData.GetDataBuffer().GetBuffer().Take(l_ReceivedData.GetValidData()));
        l_Receive2.SetTimeout(200);
        // Both messages have been taken, so the shorter wait is expected to time out.
        Assert.Equal(COMMUNICATION_RESULT.ERR_RECV_TIMEOUT, l_Receive2.RecvMessage(out l_Received));

        ICommunicationChannel l_Channel;
        // A channel number that is already held is refused with a null out value until it is
        // released.
        Assert.Equal(PROTOCOL_RESULT.ERR_CHANNEL_IN_USE, l_Sender.AcquireCommunicationChannel(1, out l_Channel));
        Assert.Null(l_Channel);
        Assert.Equal(PROTOCOL_RESULT.OK, l_Sender.ReleaseCommunicationChannel(1));
        Assert.Equal(PROTOCOL_RESULT.OK, l_Sender.AcquireCommunicationChannel(1, out l_Channel));

        // Channel 2 gets 1001 commands that are never read. They must neither fail to send nor
        // hold up channel 3, whose receiver is acquired only after its message was sent.
        for (int i = 0; i < 1001; i++)
        {
            Assert.Equal(COMMUNICATION_RESULT.OK, l_Send2.SendMessage(l_Command));
        }
        Assert.Equal(COMMUNICATION_RESULT.OK, AcquireChannel(l_Sender, 3).SendMessage(l_Command));
        ICommunicationChannel l_Receive3 = AcquireChannel(l_Receiver, 3);
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Receive3.RecvMessage(out l_Received));

        ICommunicationChannel l_Send4 = AcquireChannel(l_Sender, 4), l_Receive4 = AcquireChannel(l_Receiver, 4);
        // These are negative timeouts. The 300 sleep lets the receive start waiting before the
        // send, and the receive must then finish within 5000.
        l_Send4.SetTimeout(-1);
        l_Receive4.SetTimeout(-1);
        Task<COMMUNICATION_RESULT> l_Waiting = Task.Run(() => { CMessage l_Message; return l_Receive4.RecvMessage(out l_Message); });
        Thread.Sleep(300);
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Send4.SendMessage(l_Command));
        Assert.True(l_Waiting.Wait(5000));
        Assert.Equal(COMMUNICATION_RESULT.OK, l_Waiting.Result);

        CFrameworkMessageFactory l_Factory = new CFrameworkMessageFactory();
        // The factory is expected to reject this short frame with ERR_GENERAL.
        Assert.Equal(MESSAGE_FACTORY_RESULT.ERR_GENERAL, l_Factory.CreateMessage(out l_Received, new CDynamicHeapBuffer(new byte[] { 2, 0, 10, 0, 0, 0 })));
    }
}
