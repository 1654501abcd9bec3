/*
 * Builds the tracker's UART commands and declares the typed responses some of them decode into.
 * Each factory method creates a new command, passes its arguments to that command's Setup, and
 * returns it ready to send, so a caller never gets a command whose Setup was skipped. The two
 * calibration methods choose the concrete command class at run time from a name fragment, and
 * return null when no class with that name exists.
 */
using System;

namespace PelsaRix
{
    public class GetBluetoothAddressResponse : UartResponse
    {
        public byte[] Address { get; set; }
    }

    public class GetSoftwareVersionResponse : UartResponse
    {
        public string Version { get; set; }
    }

    public class GetPartNumberResponse : UartResponse
    {
        public string PartNumber { get; set; }
        public string MfgCode { get; set; }
        public string SerialNumber { get; set; }
        public string Revision { get; set; }
        public string Prefix { get; set; }
    }

    public class GetCalibrationResponse : UartResponse
    {
        public int CalibrationValue { get; set; }
    }

    public class ReadEventLogResponse : UartResponse
    {
        public int EventIndex { get; set; }
        public int EventId { get; set; }
        public bool IsCritical { get; set; }
        public DateTime Timestamp { get; set; }
        public MeasurementUnit Data { get; set; }
    }

    public class GetRingBufferIndexResponse : UartResponse
    {
        public int EventIndex { get; set; }
    }

    public class BatteryTrackerUartCommandFactory
    {
        public EnterTestMode1Command EnterTestMode1()
        {
            EnterTestMode1Command command = new EnterTestMode1Command();
            command.Setup();
            return command;
        }

        public ExitTestMode1Command ExitTestMode1()
        {
            ExitTestMode1Command command = new ExitTestMode1Command();
            command.Setup();
            return command;
        }

        public EnterTestMode2Command EnterTestMode2()
        {
            EnterTestMode2Command command = new EnterTestMode2Command();
            command.Setup();
            return command;
        }
        
        public ExitTestMode2Command ExitTestMode2()
        {
            ExitTestMode2Command command = new ExitTestMode2Command();
            command.Setup();
            return command;
        }

        /// <summary>
        /// Unlike the parameterless builders, the data commands take the TestMode2Fixture itself.
        /// The impact and fluid level variants also pass on a time value, which matches the
        /// fixture's per-time impact and fluid level tables.
        /// </summary>
        public TestMode2DataCommand TestMode2Data(TestMode2Fixture fixture)
        {
            TestMode2DataCommand command = new TestMode2DataCommand();
            command.Setup(fixture);
            return command;
        }

        public TestMode2ImpactDataCommand TestMode2ImpactData(TestMode2Fixture fixture, int timeValue)
        {
            TestMode2ImpactDataCommand command = new TestMode2ImpactDataCommand();
            command.Setup(fixture, timeValue);
            return command;
        }

        public TestMode2FluidLevelDataCommand TestMode2FluidLevelData(TestMode2Fixture fixture, int timeValue)
        {
            TestMode2FluidLevelDataCommand command = new TestMode2FluidLevelDataCommand();
            command.Setup(fixture, timeValue);
            return command;
        }

        public ExecuteTestMode2Command ExecuteTestMode2()
        {
            ExecuteTestMode2Command command = new ExecuteTestMode2Command();
            command.Setup();
            return command;
        }

        public GetPartNumberCommand GetPartNumber()
        {
            GetPartNumberCommand command = new GetPartNumberCommand();
            command.Setup();
            return command;
        }

        /// <summary>
        /// The five strings reach Setup in the order declared here. GetPartNumberResponse holds the
        /// same five fields.
        /// </summary>
        public SetPartNumberCommand SetPartNumber(string partNumber, string serialNumber, string mfgCode, string revision, string prefix)
        {
            SetPartNumberCommand command = new SetPartNumberCommand();
            command.Setup(partNumber, serialNumber, mfgCode, revision, prefix);
            return command;
        }

        /// <summary>
        /// eventValue is typed object, so any value compiles here; whether it can be encoded is
        /// decided inside the command's Setup.
        /// </summary>
        public ForceEventLogCommand ForceEventLog(DateTime timestamp, EventId eventId, object eventValue, bool critical)
        {
            ForceEventLogCommand command = new ForceEventLogCommand();
            command.Setup(timestamp, eventId, eventValue, critical);
            return command;
        }

        public ReadEventLogCommand ReadEventLog(int eventIndex)
        {
            ReadEventLogCommand command = new ReadEventLogCommand();
            command.Setup(eventIndex);
            return command;
        }

        public GetRingBufferIndexCommand GetRingBufferIndex()
        {
            GetRingBufferIndexCommand command = new GetRingBufferIndexCommand();
            command.Setup();
            return command;            
        }

        /// <summary>
        /// Neither padNumber nor the length of thresholds is checked here; both go straight to
        /// Setup.
        /// </summary>
        public SetFluidPadThresholdsCommand SetFluidPadThresholds(int padNumber, UInt16[] thresholds)
        {
            SetFluidPadThresholdsCommand command = new SetFluidPadThresholdsCommand();
            command.Setup(padNumber, thresholds);
            return command;
        }

        public GetFluidPadThresholdsCommand GetFluidPadThresholds(int padNumber)
        {
            GetFluidPadThresholdsCommand command = new GetFluidPadThresholdsCommand();
            command.Setup(padNumber);
            return command;
        }

        /// <summary>
        /// Finds the concrete class by name, so type must match the middle of a class name in the
        /// PelsaRix namespace; for example "Fluid" resolves
        /// PelsaRix.SetFluidCalibrationCommand.
        /// </summary>
        public SetCalibrationCommand SetCalibration(string type, int offset)
        {
            // Type.GetType with a namespace-qualified name but no assembly name searches only the
            // calling assembly and the core library. The calibration class must therefore live in
            // the same assembly as this factory.
            Type commandType = Type.GetType("PelsaRix.Set" + type + "CalibrationCommand");

            // A missing class is logged and reported as null instead of thrown, so callers must
            // check the result before sending it.
            if(commandType == null)
            {
                Console.WriteLine("ERROR: Could not find SetCalibrationCommand class for type " + type);
                return null;
            }

            // Activator needs a public parameterless constructor. If the named class does not
            // derive from SetCalibrationCommand, the cast throws InvalidCastException.
            SetCalibrationCommand command = (SetCalibrationCommand) Activator.CreateInstance(commandType);
            command.Setup(offset);
            return command;
        }

        public GetCalibrationCommand GetCalibration(string type)
        {
            // This is the same lookup as SetCalibration with the prefix Get, so "Fluid" becomes
            // PelsaRix.GetFluidCalibrationCommand.
            Type commandType = Type.GetType("PelsaRix.Get" + type + "CalibrationCommand");

            if (commandType == null)
            {
                Console.WriteLine("ERROR: Could not find GetCalibrationCommand class for type " + type);
                return null;
            }

            // Unlike SetCalibration, this Setup takes no argument.
            GetCalibrationCommand command = (GetCalibrationCommand)Activator.CreateInstance(commandType);
            command.Setup();
            return command;            
        }

        public EraseEventLogCommand EraseEventLog()
        {
            EraseEventLogCommand command = new EraseEventLogCommand();
            command.Setup();
            return command;
        }
    }
}
