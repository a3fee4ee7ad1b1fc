/*
 * Splits outgoing messages into numbered frames that fit the underlying channel's MTU. It also
 * rebuilds incoming frames into whole messages and hands each one to the virtual channel whose ID
 * it carries. Create must run first, because it builds the mutexes, buffers and channel table that
 * every other method uses. SendMessage and ReceiveMessage are called by the CMultiChannel objects
 * handed out by AcquireCommunicationChannel. Sending is serialised by one mutex. Receiving is
 * guarded by a second mutex, and the reassembly state in the m_Receive* fields carries over
 * between calls. Any caller that receives also delivers finished messages for other channels to
 * those channels.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VELRORA.DEVICE_FRAMEWORK {
    public class CMultiChannelProtocol : IProtocol {
        private ICommunicationChannel m_CommunicationChannel;
        /// <summary>
        /// Registered with the underlying channel in Create, so frames read back from it are built
        /// by this factory and can be cast to CMultiChannelMessage on receive.
        /// </summary>
        private CMultiChannelMessageFactory m_Factory = new CMultiChannelMessageFactory();
        private Mutex m_ReceiveMutex;
        private Mutex m_SendMutex;
        /// <summary>
        /// Reassembly buffer shared by all channels. It is only ever enlarged, and each completed
        /// message is passed to a channel straight from it.
        /// </summary>
        private CDynamicHeapBuffer m_Buffer;
        /// <summary>
        /// One frame object reused for every segment. It is only touched while m_SendMutex is held.
        /// </summary>
        private CMultiChannelMessage m_SendMessage;
        /// <summary>
        /// Virtual channels by ID. It is locked on every access because acquire, release and
        /// receive dispatch can run on different threads.
        /// </summary>
        private Dictionary<UInt16, CMultiChannel> m_Channels;
        /// <summary>
        /// Bytes of the inner message one frame can carry: the underlying MTU minus the serialized
        /// size of an empty frame.
        /// </summary>
        private int m_PayloadSize;
        /// <summary>
        /// Serialized size of an empty CMessage. The first segment must be at least this big,
        /// because the receiver reads the message header from it.
        /// </summary>
        private int m_MinimumPayloadSize;

        /// <summary>
        /// Total size announced by the first segment of the message being rebuilt, read from the
        /// CMessage header at payload offset 0.
        /// </summary>
        private int m_ReceiveMessageSize;
        /// <summary>
        /// Number of bytes of the current message stored so far. The next accepted frame must carry
        /// exactly this payload offset.
        /// </summary>
        private int m_ReceiveOffset;
        private UInt16 m_ReceiveChannelId;
        /// <summary>
        /// Set by a frame at offset 0 and cleared when a segment would overflow m_Buffer. Until it
        /// is set, frames at other offsets are dropped.
        /// </summary>
        private Boolean m_StartMessageReceived;

        /// <summary>
        /// Any failure returns early and leaves the mutexes and collections unset. Calling other
        /// methods after a failed Create is not supported.
        /// </summary>
        public PROTOCOL_RESULT Create(ICommunicationChannel p_CommunicationChannel) {
            m_CommunicationChannel = p_CommunicationChannel;

            if(m_Factory.Create() != MESSAGE_FACTORY_RESULT.OK) {
                return PROTOCOL_RESULT.ERR_GENERAL;
            }

            if(m_CommunicationChannel.SetMessageFactory(m_Factory) != COMMUNICATION_RESULT.OK) {
                return PROTOCOL_RESULT.ERR_GENERAL;
            }

            m_SendMutex = new Mutex();
            m_ReceiveMutex = new Mutex();
            m_Buffer = new CDynamicHeapBuffer();
            m_SendMessage = new CMultiChannelMessage();
            m_Channels = new Dictionary<ushort, CMultiChannel>();

            m_ReceiveMessageSize = 0;
            m_ReceiveOffset = 0;
            m_ReceiveChannelId = 0;
            m_StartMessageReceived = false;

            CMessage tmpMessage = new CMessage();
            tmpMessage.Create(0);            
            m_SendMessage.Create(0, 0, 0);

            // Worked example: with an underlying MTU of 64 and an empty frame serializing to 12
            // bytes, each frame carries 52 payload bytes.
            m_PayloadSize = m_CommunicationChannel.GetMTU() - m_SendMessage.GetSizeSerialized();
            m_MinimumPayloadSize = tmpMessage.GetSizeSerialized();

            // If even an empty CMessage header cannot fit in one frame, the receiver could never
            // learn a message's size, so Create reports insufficient bandwidth.
            if(m_PayloadSize < m_MinimumPayloadSize) {
                return PROTOCOL_RESULT.ERR_INSUFFICIENT_BANDWITH;
            }

            return PROTOCOL_RESULT.OK;
        }

        /// <summary>
        /// Each ID can be held by only one channel at a time. A duplicate gives ERR_CHANNEL_IN_USE
        /// and a null channel.
        /// </summary>
        public PROTOCOL_RESULT AcquireCommunicationChannel(UInt16 p_ID, out ICommunicationChannel p_CommunicationChannel) {
            lock(m_Channels) {
                if(m_Channels.ContainsKey(p_ID)) {
                    p_CommunicationChannel = null;
                    return PROTOCOL_RESULT.ERR_CHANNEL_IN_USE;
                }

                CMultiChannel tmpChannel = new CMultiChannel();
                tmpChannel.Create(this, p_ID);
                m_Channels.Add(p_ID, tmpChannel);
                p_CommunicationChannel = tmpChannel;

                return PROTOCOL_RESULT.OK;
            }
        }

        /// <summary>
        /// Removing an ID that was never acquired is not an error. Frames arriving later for a
        /// removed ID are still reassembled but are then discarded at dispatch.
        /// </summary>
        public PROTOCOL_RESULT ReleaseCommunicationChannel(UInt16 p_ID) {
            lock(m_Channels) {
                m_Channels.Remove(p_ID);
                return PROTOCOL_RESULT.OK;
            }
        }

        /// <summary>
        /// The whole message is serialized once into the shared frame payload. It then goes out as
        /// consecutive frames, each tagged with the channel ID, its byte offset and its length. The
        /// timeout covers the wait for the mutex and all frames together.
        /// </summary>
        internal PROTOCOL_RESULT SendMessage(UInt16 p_ID, CMessage p_Message, Int32 p_Timeout) {
            if(m_PayloadSize < m_MinimumPayloadSize) {
                return PROTOCOL_RESULT.ERR_INSUFFICIENT_BANDWITH;
            }

            DateTime tmpStartTime = System.DateTime.Now;
            // The mutex wait itself uses the full timeout. The elapsed time is counted from
            // tmpStartTime, so later frames get only what is left.
            if(!m_SendMutex.WaitOne(p_Timeout, false)) {
                return PROTOCOL_RESULT.ERR_SEND_TIMEOUT;
            }

            IDynamicBuffer tmpPayload = m_SendMessage.GetPayload();
            int tmpSegmentSize = m_PayloadSize;
            int tmpOffset = 0;
            uint tmpTotalMessageSize = (uint)p_Message.GetSizeSerialized();            

            //SERIALIZE THE MESSAGE INTO THE PAYLOAD BUFFER
            if(p_Message.Serialize(tmpPayload) != 0) {                
                m_SendMutex.ReleaseMutex();
                return PROTOCOL_RESULT.ERR_SEND_FAIL;
            }

            // Worked example: with 100 payload bytes per frame and a 250-byte message, frames go
            // out at offsets 0, 100 and 200 with sizes 100, 100 and 50.
            while(tmpOffset < tmpTotalMessageSize) {
                if(p_Timeout > 0) {
                    TimeSpan tmpElapsedTime = System.DateTime.Now - tmpStartTime;
                    if(tmpElapsedTime.TotalMilliseconds >= p_Timeout) {
                        m_SendMutex.ReleaseMutex();
                        return PROTOCOL_RESULT.ERR_SEND_TIMEOUT;
                    }
                    // Gives the underlying channel only the remaining share of the caller's
                    // timeout. Zero and negative values are passed through unchanged in the else
                    // branch.
                    m_CommunicationChannel.SetTimeout((UInt16)(p_Timeout - tmpElapsedTime.TotalMilliseconds));
                } else {
                    m_CommunicationChannel.SetTimeout(p_Timeout);
                }

                // Only the last segment is shortened. Once it is cut, tmpOffset reaches the total
                // size and the loop ends.
                if((tmpTotalMessageSize - tmpOffset) < tmpSegmentSize) {
                    tmpSegmentSize = (int)tmpTotalMessageSize - tmpOffset;
                }
                
                // Each path out of the loop releases m_SendMutex by hand before returning, so
                // every new early return must do the same.
                if(m_SendMessage.Create(p_ID, tmpOffset, tmpSegmentSize) != MESSAGE_RESULT.OK) {
                    m_SendMutex.ReleaseMutex();
                    return PROTOCOL_RESULT.ERR_SEND_FAIL;
                }                

                COMMUNICATION_RESULT tmpResult = m_CommunicationChannel.SendMessage(m_SendMessage);
                if(tmpResult != COMMUNICATION_RESULT.OK) {
                    if(tmpResult == COMMUNICATION_RESULT.ERR_SEND_TIMEOUT) {
                        m_SendMutex.ReleaseMutex();
                        return PROTOCOL_RESULT.ERR_SEND_TIMEOUT;
                    } else {
                        m_SendMutex.ReleaseMutex();
                        return PROTOCOL_RESULT.ERR_SEND_FAIL;
                    }
                }

                tmpOffset += tmpSegmentSize;
            }

            m_SendMutex.ReleaseMutex();
            return PROTOCOL_RESULT.OK;
        }
        
        /// <summary>
        /// Reads frames until a complete message for channel p_ID has been handed to that channel.
        /// Complete messages for other registered channels are delivered along the way. The
        /// received data reaches callers through CMultiChannel.PutMessage, not through the return
        /// value.
        /// </summary>
        internal PROTOCOL_RESULT ReceiveMessage(UInt16 p_ID, Int32 p_Timeout) {
            // The wait is zero, so a second concurrent receiver gets ERR_RECEIVE_BUSY at once
            // instead of blocking. The thread already receiving delivers that caller's messages as
            // well.
            if(!m_ReceiveMutex.WaitOne(0, false)) {
                return PROTOCOL_RESULT.ERR_RECEIVE_BUSY;
            }  
          
            CMessage tmpCommunicationMessage;
            CMessage tmpMultiMessage = new CMessage();
            CMultiChannelMessage tmpMultiChannelMessage;
            Boolean tmpMessageReceived = false;
            DateTime tmpStartTime = System.DateTime.Now;

            // Runs once per completed message. A message finished for another channel or an
            // unknown ID loops again, and each pass counts against the same timeout.
            while(!tmpMessageReceived) {
                if(p_Timeout > 0) {
                TimeSpan tmpElapsedTime = System.DateTime.Now - tmpStartTime;
                    if(tmpElapsedTime.TotalMilliseconds >= p_Timeout) {
                        m_ReceiveMutex.ReleaseMutex();
                        return PROTOCOL_RESULT.ERR_RECEIVE_TIMEOUT;
                    }
                    m_CommunicationChannel.SetTimeout((UInt16)(p_Timeout - tmpElapsedTime.TotalMilliseconds));
                } else {
                    m_CommunicationChannel.SetTimeout(p_Timeout);
                }

                // Collects frames into m_Buffer until the stop condition below sees a full,
                // in-order message from one channel.
                do {
                    COMMUNICATION_RESULT tmpResult = m_CommunicationChannel.RecvMessage(out tmpCommunicationMessage);
                    if(tmpResult != COMMUNICATION_RESULT.OK) {
                        if(tmpResult == COMMUNICATION_RESULT.ERR_RECV_TIMEOUT) {
                            m_ReceiveMutex.ReleaseMutex();
                            return PROTOCOL_RESULT.ERR_RECEIVE_TIMEOUT;
                        } else {
                            m_ReceiveMutex.ReleaseMutex();
                            return PROTOCOL_RESULT.ERR_RECEIVE_FAIL;
                        }
                    }

                    // A received message of another type takes no part in reassembly.
                    tmpMultiChannelMessage = tmpCommunicationMessage as CMultiChannelMessage;
                    if(tmpMultiChannelMessage == null) {                        
                        continue;
                    }

                    // Offset 0 always starts a new message, dropping any partial one. It may come
                    // from any channel, which then becomes the only channel accepted until the
                    // message completes.
                    if(tmpMultiChannelMessage.GetPayloadOffset() == 0) {
                        m_ReceiveChannelId = tmpMultiChannelMessage.GetChannelId();
                        tmpMultiMessage.Deserialize(tmpMultiChannelMessage.GetPayload());
                        m_ReceiveMessageSize = tmpMultiMessage.GetMessageSize();
                        m_ReceiveOffset = 0;

                        // The buffer only grows. After a 3000-byte message, a later 500-byte one
                        // reuses the same 3000-byte buffer.
                        if(m_Buffer.GetSize() < m_ReceiveMessageSize) {
                            m_Buffer.AllocateBuffer(m_ReceiveMessageSize);
                        }

                        m_StartMessageReceived = true;
                    } else {
                        // Frames from other channels, out of order, or arriving before any start
                        // frame are skipped. One lost frame makes every later frame of that
                        // message mismatch until a new offset-0 frame arrives.
                        if(tmpMultiChannelMessage.GetChannelId() != m_ReceiveChannelId ||
                            tmpMultiChannelMessage.GetPayloadOffset() != m_ReceiveOffset ||
                            m_StartMessageReceived == false) {
                            continue;
                        }
                    }

                    // Guards the copy against a payload larger than the announced message size. On
                    // overflow the message is given up and only a new start frame can restart it.
                    if(tmpMultiChannelMessage.GetPayloadSize() + m_ReceiveOffset <= m_Buffer.GetSize()) {
                        Array.Copy(tmpMultiChannelMessage.GetPayload().GetBuffer(), 0, m_Buffer.GetBuffer(), m_ReceiveOffset, tmpMultiChannelMessage.GetPayloadSize());
                        m_ReceiveOffset += tmpMultiChannelMessage.GetPayloadSize();
                    } else {
                        m_StartMessageReceived = false;
                    }
                } while(m_ReceiveMessageSize != m_ReceiveOffset ||
                        m_ReceiveMessageSize != (tmpMultiChannelMessage.GetPayloadOffset() + tmpMultiChannelMessage.GetPayloadSize()) ||
                        m_ReceiveChannelId != tmpMultiChannelMessage.GetChannelId() ||
                        m_StartMessageReceived == false);

                // m_Buffer holds exactly m_ReceiveMessageSize valid bytes here. A message for an
                // unregistered ID is dropped without an error.
                lock(m_Channels) {
                    CMultiChannel tmpChannel;
                    if(m_Channels.TryGetValue(m_ReceiveChannelId, out tmpChannel)) {
                        tmpChannel.PutMessage(m_Buffer);
                        // Returns only when the finished message belongs to the caller's channel.
                        // Otherwise it keeps reading on the caller's timeout.
                        if(m_ReceiveChannelId == p_ID) {
                            tmpMessageReceived = true;
                        }
                    } 
                }
            }
            
            m_ReceiveMutex.ReleaseMutex();         
            return PROTOCOL_RESULT.OK;
        }

        /// <summary>
        /// Fixed value of 2500, independent of the underlying channel's MTU used in Create.
        /// </summary>
        internal UInt16 GetMTU() {
            return 2500;
        }
    }
}
