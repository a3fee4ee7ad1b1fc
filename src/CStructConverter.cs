using System;
using System.Runtime.InteropServices;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Converte strutture in array di byte e viceversa
    /// </summary>
    public class CStructConverter
    {
        /// <summary>
        /// Deserializza un buffer e costruisce la struttura del tipo p_StructType
        /// </summary>
        /// <param name="p_StructType">Tipo da creare</param>
        /// <param name="p_Buffer">Buffer</param>
        /// <param name="p_BufferOffset">Offset all'interno del buffer</param>
        /// <param name="p_Structure">Struttura di tipo p_StructType</param>
        public static STRUCT_CONVERTER_RESULT Deserialize( Type p_StructType, Byte[] p_Buffer, uint p_BufferOffset,
            out object p_Structure)
        {
            p_Structure = null;
            // The check widens to long so an offset past the end of the buffer gives a negative
            // remainder instead of wrapping; a struct that does not fit leaves p_Structure null
            // and returns ERR_SIZE_MISMATCH.
            int nSize =	Marshal.SizeOf( p_StructType );
		    if( nSize > ( p_Buffer.Length - (long) p_BufferOffset ) )
            {
                return STRUCT_CONVERTER_RESULT.ERR_SIZE_MISMATCH;
            }

            // The bytes go through unmanaged memory because PtrToStructure reads from a pointer;
            // the block is freed only if neither Copy nor PtrToStructure throws.
            IntPtr ptrHandle = Marshal.AllocHGlobal( nSize );
		    // The offset is cast to int, so offsets above int.MaxValue are not reachable through
		    // this path.
		    Marshal.Copy( p_Buffer, (int) p_BufferOffset, ptrHandle, nSize );
		    p_Structure = Marshal.PtrToStructure( ptrHandle, p_StructType );
		    Marshal.FreeHGlobal( ptrHandle );

            return STRUCT_CONVERTER_RESULT.OK;
        }

        /// <summary>
        /// Deserializza un buffer
        /// </summary>
        /// <typeparam name="T">Tipo del costruttore da usare per l'inizializzazione della struttura</typeparam>
        /// <param name="p_Structure">Struttura da deserializzare</param>
        /// <param name="p_Buffer">Buffer da leggere</param>
        /// <param name="p_BufferOffset">Offset all'interno del buffer</param>
        public static STRUCT_CONVERTER_RESULT Deserialize<T>( out T p_Structure, Byte[] p_Buffer, uint p_BufferOffset)
        {
            uint readedBytes;

            return Deserialize<T>(out p_Structure, p_Buffer, p_BufferOffset, out readedBytes);
        }

        /// <summary>
        /// Deserializza un buffer
        /// </summary>
        /// <typeparam name="T">Tipo del costruttore da usare per l'inizializzazione della struttura</typeparam>
        /// <param name="p_Structure">Struttura da deserializzare</param>
        /// <param name="p_Buffer">Buffer da leggere</param>
        /// <param name="p_BufferOffset">Offset all'interno del buffer</param>
        /// <param name="readedBytes">In uscita, restituisce il numero di bytes letti dal buffer</param>
        public static STRUCT_CONVERTER_RESULT Deserialize<T>( out T p_Structure, Byte[] p_Buffer, uint
            p_BufferOffset, out uint readedBytes)
        {
            readedBytes = 0;
            // Same bounds rule as the non-generic overload; on failure the output is default(T)
            // and readedBytes stays 0.
            int nSize =	Marshal.SizeOf( typeof(T) );
		    if( nSize > ( p_Buffer.Length - (long) p_BufferOffset ) )
            {
                p_Structure = default(T);
                return STRUCT_CONVERTER_RESULT.ERR_SIZE_MISMATCH;
            }

            IntPtr ptrHandle = Marshal.AllocHGlobal( nSize );
		    Marshal.Copy( p_Buffer, (int) p_BufferOffset, ptrHandle, nSize );
		    p_Structure = (T) Marshal.PtrToStructure( ptrHandle, typeof(T) );
		    Marshal.FreeHGlobal( ptrHandle );

            // Reports the marshalled size, so a caller can advance its offset to the next record,
            // e.g. offset 8 plus an 8-byte struct gives 16.
            readedBytes = (uint) nSize;

            return STRUCT_CONVERTER_RESULT.OK;
        }

        /// <summary>
        /// Converte una qualsiasi struttura in array di byte
        /// </summary>
        /// <param name="p_Structure">La struttura da converitre</param>
        /// <param name="p_Buffer">Il buffer</param>
        public static void Serialize( Object p_Structure, out Byte[] p_Buffer)
        {
            // The buffer length is the marshalled size, not the managed size, so it matches what
            // Deserialize expects to read back.
            int nSize = Marshal.SizeOf( p_Structure );
            p_Buffer = new Byte[nSize];
            IntPtr ptrHandle = Marshal.AllocHGlobal( nSize );
            // false means no old contents are released first, since the freshly allocated block
            // holds nothing to release.
            Marshal.StructureToPtr( p_Structure, ptrHandle, false );
            Marshal.Copy( ptrHandle, p_Buffer, 0, nSize );
            Marshal.FreeHGlobal( ptrHandle );
        }
    }
}
