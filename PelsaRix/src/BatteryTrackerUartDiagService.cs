/*
 * Builds lists of UART diagnostic commands for a battery tracker by calling the injected command
 * factory; the service neither sends the commands nor keeps any state besides the factory. Most
 * methods wrap a single factory command in a one-item list, so callers can handle every operation
 * as a sequence. RunTestMode2 and SetDefaultCalibrations return several commands, in the order
 * they appear in the list.
 */
using System;
using System.Collections.Generic;

namespace PelsaRix
{
  public class BatteryTrackerUartDiagService {
    private BatteryTrackerUartCommandFactory commandFactory { get; }

    public BatteryTrackerUartDiagService(BatteryTrackerUartCommandFactory commandFactory) {
      this.commandFactory = commandFactory;
    }

    // Diagnostics
    public IEnumerable<UartCommand> EnterTestMode() {
      return new List<UartCommand> { commandFactory.EnterTestMode1() };
    }

    public IEnumerable<UartCommand> ExitTestMode() {
      return new List<UartCommand> { commandFactory.ExitTestMode1() };
    }

    public IEnumerable<UartCommand> EnterTestMode2() {
      return new List<UartCommand> { commandFactory.EnterTestMode2() };
    }

    public IEnumerable<UartCommand> ExitTestMode2() {
      return new List<UartCommand> { commandFactory.ExitTestMode2() };
    }

    /// <summary>
    /// Places the fixture data command ahead of the execute command, so a caller that sends the
    /// list in order delivers the data before execution.
    /// </summary>
    public IEnumerable<UartCommand> RunTestMode2(TestMode2Fixture fixture) {
      return new List<UartCommand> { commandFactory.TestMode2Data(fixture), commandFactory.ExecuteTestMode2() };
    }

    /// <summary>
    /// fixture and timeValue are passed to the factory unchanged, with no range checks here;
    /// FluidLevelWaveform below works the same way.
    /// </summary>
    public IEnumerable<UartCommand> ImpactWaveform(TestMode2Fixture fixture, int timeValue) {
      return new List<UartCommand> { commandFactory.TestMode2ImpactData(fixture, timeValue) };
    }

    public IEnumerable<UartCommand> FluidLevelWaveform(TestMode2Fixture fixture, int timeValue) {
      return new List<UartCommand> { commandFactory.TestMode2FluidLevelData(fixture, timeValue) };
    }

    public IEnumerable<UartCommand> GetPartNumber() {
      return new List<UartCommand> { commandFactory.GetPartNumber() };
    }

    public IEnumerable<UartCommand> SetPartNumber(string partNumber, string serialNumber, string mfgCode, string revision, string prefix) {
      return new List<UartCommand> { commandFactory.SetPartNumber(partNumber, serialNumber, mfgCode, revision, prefix) };
    }

    public IEnumerable<UartCommand> ForceEventLog(DateTime timestamp, EventId eventId, object eventValue, bool critical) {
      return new List<UartCommand> { commandFactory.ForceEventLog(timestamp, eventId, eventValue, critical) };
    }

    public IEnumerable<UartCommand> ReadEventLog(int eventIndex) {
      return new List<UartCommand> { commandFactory.ReadEventLog(eventIndex) };
    }

    public IEnumerable<UartCommand> GetRingBufferIndex() {
      return new List<UartCommand> { commandFactory.GetRingBufferIndex() };
    }

    /// <summary>
    /// Combines the single-command calibration setters into one list, each with a zero offset, in
    /// this order: fluid temperature, ambient temperature, battery voltage.
    /// SetHalfBatteryVoltageCalibration is not part of this list.
    /// </summary>
    public IEnumerable<UartCommand> SetDefaultCalibrations() {
      return new List<UartCommand> {
        this.SetFluidTempCalibration(0),
        this.SetAmbientTempCalibration(0),
        this.SetBatteryVoltageCalibration(0),
      };
    }
    
    /// <summary>
    /// The calibration setters return one command rather than a list, which lets
    /// SetDefaultCalibrations combine them. The string is the calibration name handed to the
    /// factory's SetCalibration.
    /// </summary>
    public UartCommand SetFluidTempCalibration(int offset) {
      return commandFactory.SetCalibration("FluidTemp", offset);
    }
    public UartCommand SetAmbientTempCalibration(int offset) {
      return commandFactory.SetCalibration("AmbientTemp", offset);
    }
    public UartCommand SetBatteryVoltageCalibration(int offset) {
      return commandFactory.SetCalibration("BatteryVoltage", offset);
    }
    public UartCommand SetHalfBatteryVoltageCalibration(int offset) {
      return commandFactory.SetCalibration("HalfBatteryVoltage", offset);
    }
    /// <summary>
    /// padNumber and the thresholds array go to the factory as given; neither the array length nor
    /// the pad number is checked here.
    /// </summary>
    public IEnumerable<UartCommand> SetFluidPadThresholds(int padNumber, ushort[] thresholds) {
      return new List<UartCommand> { commandFactory.SetFluidPadThresholds(padNumber, thresholds) };
    }

    public IEnumerable<UartCommand> GetFluidPadThresholds(int padNumber){
      return new List<UartCommand> { commandFactory.GetFluidPadThresholds(padNumber) };
    }

    public IEnumerable<UartCommand> EraseEventLog() {
      return new List<UartCommand>{ commandFactory.EraseEventLog() };
    }
  }
}
