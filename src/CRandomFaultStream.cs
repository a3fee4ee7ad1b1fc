/*
 * Wraps a base communication stream and injects faults by forwarding bytes one at a time. Each
 * byte may be dropped or altered at random, with probabilities given out of 10000.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
    using System;

    public class CRandomFaultStream : CIOStreamToBuffer, ICommunicationStream
    {
        private ICommunicationStream m_BaseStream;
        /// <summary>
        /// Next(10000) yields 0 to 9999, so a value of 50 alters about 0.5% of bytes. A value of 0
        /// or less never alters a byte, and 10000 or more alters every byte.
        /// </summary>
        private int m_CorruptProbability;
        private int m_LostProbability;
        private Random m_Random = new Random();

        private void CorruptData(ref byte p_Byte)
        {
            if (this.m_Random.Next(10000) < this.m_CorruptProbability)
            {
                Console.WriteLine("Data: Corrupted");
                // Adds a random offset, and the cast wraps the sum into a byte.
                p_Byte = (byte) (p_Byte + this.m_Random.Next());
            }
        }

        public void Create(ICommunicationStream p_Stream, int p_CorruptProbability, int p_LostProbability)
        {
            // Binds the inherited archives to this stream before any object transfer.
            base.Create();
            this.m_BaseStream = p_Stream;
            this.m_CorruptProbability = p_CorruptProbability;
            this.m_LostProbability = p_LostProbability;
        }

        public override void Flush()
        {
            this.m_BaseStream.Flush();
        }

        public override void GetData(byte[] p_Buffer, int p_BufferSize)
        {
            for (int i = 0; i < p_BufferSize; i++)
            {
                byte l_Byte;
                this.m_BaseStream.Get(out l_Byte);
                if (!this.GetLost())
                {
                    this.CorruptData(ref l_Byte);
                    p_Buffer[i] = l_Byte;
                    continue;
                }
                // A lost byte is still consumed from the base stream, and stepping back refills
                // the same slot with the next byte. The caller therefore still gets p_BufferSize
                // bytes while more are read: one loss in 4 bytes means 5 reads.
                i--;
            }
        }

        public override int GetCount()
        {
            return this.m_BaseStream.GetCount();
        }

        private bool GetLost()
        {
            return (this.m_Random.Next(10000) < this.m_LostProbability);
        }

        public override void PutData(byte[] p_Buffer, int p_BufferSize)
        {
            for (int i = 0; i < p_BufferSize; i++)
            {
                byte l_Byte = p_Buffer[i];
                // On output a lost byte is not sent, so the receiver sees a shorter stream.
                if (this.GetLost())
                {
                    Console.WriteLine("Data: Lost");
                }
                else
                {
                    this.CorruptData(ref l_Byte);
                    this.m_BaseStream.Put(l_Byte);
                }
            }
        }

        public override void Sync()
        {
            this.m_BaseStream.Sync();
        }

        public int InputTimeout
        {
            get
            {
                return this.m_BaseStream.InputTimeout;
            }
            set
            {
                this.m_BaseStream.InputTimeout = value;
            }
        }

        public int OutputTimeout
        {
            get
            {
                return this.m_BaseStream.OutputTimeout;
            }
            set
            {
                this.m_BaseStream.OutputTimeout = value;
            }
        }

        public uint StreamID
        {
            get
            {
                return this.m_BaseStream.StreamID;
            }
        }
    }
}
