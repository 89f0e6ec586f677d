/*
 * Reads a module's DI channels as Modbus discrete inputs, and reads or writes its DI reverse flag
 * in holding register 0, with one ModbusTcp.Exchange per call. Each method returns that call's
 * error code unchanged and fills its outputs only when the code is 0.
 */
namespace Protocol
{
    public static class DIOProtocol
    {
        // Map of the module
        public const int DIStart = 0;              // discrete inputs 0..diCh-1: the DI channels
        public const int DIReverseRegister = 0;    // holding register: DI reverse flag (0 or 1)

        //==============================================================================
        // DI channels: buffer gets bit i = channel i, diVals[i] 0 or 1
        public static short ReadDI(CIO io, ref CmdDebug debug, ref uint buffer, byte[] diVals)
        {
            byte[] data;
            short err = ModbusTcp.Exchange(io, ModbusTcp.ReadDiscreteInputs, DIStart, io.module.diCh, out data);
            if (err == 0)
            {
                buffer = 0;
                // Channel 0 arrives in the lowest bit of the first byte, so walking from the last
                // byte puts earlier bytes lower: data {A5, 01} gives 0x01A5. A uint holds 32
                // channels.
                for (int i = data.Length - 1; i >= 0; i--)
                    buffer = buffer << 8 | data[i];
                // diVals must have at least diCh entries.
                LANNOTRA.Protocol.toBinary(buffer, io.module.diCh, diVals);
            }
            return err;
        }

        public static short GetDIReverseFlag(CIO io, ref CmdDebug debug, ref short isReverse)
        {
            byte[] data;
            short err = ModbusTcp.Exchange(io, ModbusTcp.ReadHoldingRegisters, DIReverseRegister, 1, out data);
            if (err == 0)
                isReverse = ModbusTcp.Word(data, 0);
            return err;
        }

        public static short SetDIReverseFlag(CIO io, ref CmdDebug debug, short flag)
        {
            byte[] data;
            // The flag goes in the field that carries the count in reads, and Exchange returns 0
            // only if the module echoes the request exactly.
            return ModbusTcp.Exchange(io, ModbusTcp.WriteSingleRegister, DIReverseRegister, flag, out data);
        }
    }
}
