namespace Protocol
{
    public static class AIProtocol
    {
        // Map of the module: holding registers alarm mode, DO value, DI value
        public const int AlarmDIOStart = 1;

        //==============================================================================
        // Alarm mode, DO and DI of a simple AI module, in one read of 3 registers
        public static short GetSimpleAI_AlarmStatus_DIO(CIO io, ref CmdDebug debug, ref short alarmMode, ref short doVal, ref short diVal)
        {
            byte[] data;
            // Three holding registers from AlarmDIOStart give 6 data bytes: alarm mode, DO and DI
            // in that order.
            short err = ModbusTcp.Exchange(io, ModbusTcp.ReadHoldingRegisters, AlarmDIOStart, 3, out data);
            // On any error the ref values stay as they were passed in.
            if (err == 0)
            {
                alarmMode = ModbusTcp.Word(data, 0);
                doVal = ModbusTcp.Word(data, 1);
                diVal = ModbusTcp.Word(data, 2);
            }
            return err;
        }
    }
}
