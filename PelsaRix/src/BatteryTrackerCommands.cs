/*
 * Defines the command objects for a byte-message protocol with a battery tracker, where the first
 * byte of every message is a CommandId. Each command builds its outgoing BytesToSend in a Setup
 * method. SetupCommand rebuilds a command from a received message by stripping that first byte and
 * calling ParseCommand. When a reply arrives, ReceivedMessage passes it through ParseResponse and
 * completes the TaskCompletionSource that callers await through Task. Reset gives a command a
 * fresh completion source so it can be sent again. SimulateResponse produces the reply bytes a
 * device would send for a given BLEResponse, in the same layout ParseResponse reads.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Reflection;

namespace PelsaRix
{
	public static class Atomic
	{
		/// <summary>
		/// Blocks until the semaphore has a free slot, then runs the action. The release sits in
		/// finally, so an exception from act still returns the slot before it propagates to the
		/// caller.
		/// </summary>
		public static void Do(Semaphore sem, Action act)
		{
			sem.WaitOne();
			try { act(); }
			finally
			{
				sem.Release();
			}
		}
	}

    public abstract class BatteryTrackerCommand
    {
        /// <summary>
        /// WriteBootloadDataCommand.Setup uses this limit. It allows at most 287 data bytes, so
        /// that with the command ID byte a message stays within 288 bytes.
        /// </summary>
        public const int MaxMessageBytes = 288;
        /// <summary>
        /// Replaced by Reset. Task reads the current field, so a Task obtained before Reset belongs
        /// to the old source and sees no results set after it.
        /// </summary>
        private TaskCompletionSource<Response> _source;

        public virtual int Timeout { get; protected set; } = 3;
        public abstract CommandId CommandId { get; }

        /// <summary>
        /// Several commands never override this (Disconnect, Nack, ExecuteBootload), so for them it
        /// returns the enum's default value. The base ParseResponse and SimulateResponse use that
        /// value.
        /// </summary>
        public virtual CommandId ResponseId { get; } 

        public bool IsSent { get; set; }
        public byte[] BytesToSend { get; protected set; }

        public Task<Response> Task { get { return _source.Task; } }

        public virtual Response Result { get; protected set; }

        /// <summary>
        /// Only RanToCompletion counts. A cancelled or faulted task is not complete, so IsPending
        /// stays true for a sent command whose task was cancelled.
        /// </summary>
        public bool IsComplete { get { return _source.Task.Status == TaskStatus.RanToCompletion; } }
        public bool IsPending { get { return IsSent && !IsComplete; } }

        /// <summary>
        /// Each override returns the BLEResponse subtype that the same class's SimulateResponse
        /// casts to. Here the base returns one shared instance per command object, while most
        /// overrides build a new object on every get.
        /// </summary>
        public virtual BLEResponse DefaultBLEResponse { get; } = new BLEResponse();
        public virtual bool ShouldRetry { get; } = true;

        public string Name { get { return this.GetType().Name; } }
        public object SendLock = new object();

        public BatteryTrackerCommand()
        {
            _source = new TaskCompletionSource<Response>();
        }

        /// <summary>
        /// The check is needed because SetCanceled throws on a task that has already finished.
        /// IsCompleted is also true for cancelled and faulted tasks.
        /// </summary>
        public void CancelTask()
        {
            if (!_source.Task.IsCompleted && !_source.Task.IsCanceled)
            {
                _source.SetCanceled();
            }
        }

        /// <summary>
        /// Only IsSent is cleared under SendLock. The new completion source is installed after the
        /// lock is released. Result is not cleared, so it keeps the previous attempt's value until
        /// the next SetResult.
        /// </summary>
        public void Reset()
        {
            lock (SendLock)
            { 
                IsSent = false;
            }

            _source = new TaskCompletionSource<Response>();
        }

        /// <summary>
        /// Completes the task with an unsuccessful Response. The parameter commands override it so
        /// the failure also carries the parameter concerned.
        /// </summary>
        protected virtual void HandleFailure()
        {
            SetResult(new Response()
            {
                WasSuccessful = false
            });
        }

        /// <summary>
        /// Result is assigned even when TrySetResult does nothing because the task already finished
        /// or was cancelled. In that case Result and Task.Result can differ.
        /// </summary>
        public void SetResult(Response resp)
        {
            Result = resp;

            _source.TrySetResult(resp);
        }

        /// <summary>
        /// Returns either this command with its task completed, or a NackCommand for this command
        /// with this command's task left pending. A NACK naming a different command is logged and
        /// then parsed as an ordinary reply, which the ID check in ParseResponse marks
        /// unsuccessful. An empty payload throws at payload[0].
        /// </summary>
        public BatteryTrackerCommand ReceivedMessage(byte[] payload)
        {
            if (payload[0] == 0xFF)
            {
                Console.WriteLine("Received NACK!");
                var nack = new NackCommand();
                // SetupCommand skips the 0xFF byte, so the NACK's ParseCommand sees the incomplete
                // command ID followed by the NACK bytes. A NACK shorter than four bytes leaves
                // IncompleteId at its default value.
                nack.SetupCommand(payload);
                if(nack.IncompleteId == this.CommandId)
                {
                    return nack;
                } else
                {
                    Console.WriteLine($"ERROR: Received NACK for command {nack.IncompleteId}, but {this.CommandId} is the current command!");
                }
            }

            var result = ParseResponse(payload);

            SetResult(result);

            return this;
        }

        protected virtual Response ParseResponse(byte[] message)
        {
            // Only the first byte is checked. Any reply starting with ResponseId counts as a
            // success, whatever its length.
            var ret = (message[0] == (byte)ResponseId);
            if (!ret)
            {
                Console.WriteLine("ERROR: Received unexpected response ID. Expected {0}. Got {1}", (byte)ResponseId, message[0]);
            }
            Response resp = new Response()
            {
                WasSuccessful = ret
            };

            return resp;
        }

        /// <summary>
        /// The first byte is taken as the command ID and is not compared with this command's
        /// CommandId. The result may be this command, a different instance (see UpdateRtcCommand),
        /// or null when a subclass rejects the payload. An empty message is logged and returns this
        /// unchanged.
        /// </summary>
        public BatteryTrackerCommand SetupCommand(byte[] message)
        {
           if(message.Length == 0)
            {
                Console.WriteLine("ERROR: Message was empty when decoding " + this.GetType().Name);
                return this;
            }
            return ParseCommand(message.Skip(1).ToArray());
        }

        /// <summary>
        /// The payload is ignored here; the outgoing message is rebuilt from the command's own ID.
        /// </summary>
        protected virtual BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            Setup();
            return this;
        }

        public virtual void Setup()
        {
            BytesToSend = new byte[]
            {
                (byte)CommandId
            };
        }

        /// <summary>
        /// Produces the minimal reply that the base ParseResponse accepts as successful.
        /// </summary>
        public virtual byte[] SimulateResponse(BLEResponse response)
        {
            return new byte[] {
                (byte)ResponseId
            };
        }

    }

    /// <summary>
    /// Sends only its ID through the base Setup. Its default BLEResponse asks for a disconnect.
    /// </summary>
    public class DisconnectCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId
        {
            get
            {
                return PelsaRix.CommandId.DisconnectCommand;
            }
        }

        public override BLEResponse DefaultBLEResponse
        {
            get
            {
                return new BLEResponse()
                {
                    ShouldDisconnect = true,
                };
            }
        }

        public DisconnectCommand() : base() { }
    }

    /// <summary>
    /// Uses the base behaviour: a one-byte request, which succeeds when the reply starts with
    /// ZeroAccelerometerAngleResponse.
    /// </summary>
    public class ZeroAccelerometerAngleCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.ZeroAccelerometerAngleCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.ZeroAccelerometerAngleResponse;
    }

    public class UpdateRtcCommand : BatteryTrackerCommand
    {
        private DateTime _setTime;

        /// <summary>
        /// Only the first four bytes of BitConverter's output are copied, in the platform's byte
        /// order. ParseCommand reads them back as a UInt32. The flag in byte 5 is written as 0
        /// here, and the subclass overwrites it.
        /// </summary>
        public virtual void Setup(DateTime now)
        {
            _setTime = now;
            var timeBytes = BitConverter.GetBytes(_setTime.ToUnixTime());
            BytesToSend = new byte[6]; // 1 byte for command ID, 4 bytes for timestamp, 1 byte boolean to indicate if disconnect required
            BytesToSend[0] = (byte)CommandId;
            Array.Copy(timeBytes, 0, BytesToSend, 1, 4);
            BytesToSend[5] = Convert.ToByte(false);
        }

        /// <summary>
        /// The payload after the ID is 4 time bytes followed by a flag byte, and fewer than 5 bytes
        /// returns null. Any nonzero flag returns a new UpdateRtcWithDisconnectCommand instead of
        /// this, so callers must use the returned instance. For example, [t0,t1,t2,t3,1] gives a
        /// new command whose byte 5 is 1, while [t0,t1,t2,t3,0] re-runs Setup on this command.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            if (payload.Length < 5)
            {
                Console.WriteLine($"ERROR: {GetType().Name}: Expected payload length 5, got {payload.Length}");
                return null;
            }
            var disconnect = Convert.ToBoolean(payload[4]);
            var setTime = BitConverter.ToUInt32(payload.Take(4).ToArray(), 0).FromUnixTime();

            if (disconnect)
            {
                var newCommand = new UpdateRtcWithDisconnectCommand();
                newCommand.Setup(setTime);
                return newCommand;
            } else
            {
                Setup(setTime);
                return this;
            }

        }

        public DateTime SetTime { get { return _setTime; } }
        public override CommandId CommandId { get; } = PelsaRix.CommandId.UpdateRtcCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.UpdateRtcResponse;
        /// <summary>
        /// The longest timeout among these commands; the base default is 3.
        /// </summary>
        public override int Timeout { get; protected set; } = 60;
    }

    public class UpdateRtcWithDisconnectCommand : UpdateRtcCommand
    {
        public override BLEResponse DefaultBLEResponse
        {
            get
            {
                return new BLEResponse()
                {
                    ShouldDisconnect = true,
                };
            }
        }

        /// <summary>
        /// base.Setup must run first, because it allocates the 6-byte array that this line
        /// overwrites.
        /// </summary>
        public override void Setup(DateTime now)
        {
            base.Setup(now);
            BytesToSend[5] = Convert.ToByte(true);
        }
    }

    public class FlashLEDCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.FlashLEDCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.FlashLEDResponse;

        /// <summary>
        /// A fixed 8-byte message: the ID, the value 3, two 0xFF bytes, then four zero bytes.
        /// Nothing in it varies between calls. SetupCommand also reaches this override, through the
        /// base ParseCommand.
        /// </summary>
        public override void Setup()
        {
            BytesToSend = new byte[8];
            BytesToSend[0] = (byte)CommandId;
            BytesToSend[1] = 3;
            Array.Copy(new byte[] { 0xFF, 0xFF }, 0, BytesToSend, 2, 2);
            Array.Copy(new byte[] { 0, 0 }, 0, BytesToSend, 4, 2);
            Array.Copy(new byte[] { 0, 0 }, 0, BytesToSend, 6, 2);
        }
    }

    public class NackCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.NackCommand;
        public byte[] NackBytes { get; private set; }
        public CommandId IncompleteId { get; private set; }

        /// <summary>
        /// Builds [NackCommand ID, incomplete ID, NACK byte 0, NACK byte 1]. A null array is logged
        /// and leaves BytesToSend unset. Array.Copy throws if fewer than two NACK bytes are given.
        /// Bytes beyond the second are kept in NackBytes but not sent.
        /// </summary>
        public void Setup(CommandId incompleteCommandId, byte[] nackBytes)
        {
            if (nackBytes == null)
            {
                Console.WriteLine("ERROR: NackBytes was null in while setting up Nack command!");
                return;
            }
            NackBytes = nackBytes;
            IncompleteId = incompleteCommandId;
            BytesToSend = new byte[4];
            BytesToSend[0] = (byte)CommandId;
            BytesToSend[1] = (byte)incompleteCommandId;
            Array.Copy(NackBytes, 0, BytesToSend, 2, 2);
            Console.WriteLine("Generated NACK command: {0}", BitConverter.ToString(BytesToSend));
        }

        /// <summary>
        /// The payload is [incomplete ID, NACK bytes...]. For example, [0x05, a, b] gives
        /// IncompleteId (CommandId)5 and NackBytes [a, b]. The length check guarantees the two
        /// bytes Setup copies.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            if (payload.Length < 3)
            {
                Console.WriteLine($"ERROR: {GetType().Name}: Expected payload length 3, got {payload.Length}");
                return null;
            }

            var idWithNack = (CommandId)payload[0];
            var nackBytes = payload.Skip(1).ToArray();

            Setup(idWithNack, nackBytes);

            return this;
        }

    }

    public class WriteParameterCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.WriteParameterCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.WriteParameterResponse;

        /// <summary>
        /// Reads CurrentParam, so this throws a NullReferenceException before Setup has run. It
        /// returns the WriteParameterBLEResponse type that SimulateResponse casts to.
        /// </summary>
        public override BLEResponse DefaultBLEResponse
        {
            get
            {
                return new WriteParameterBLEResponse()
                {
                    ErrorCode = ReadWriteParameterErrorCode.Success,
                    ParameterId = (byte) CurrentParam.ParameterId
                };
            }
        }

        public BatteryConfiguration.ConfigurationData<ConfigurationParameterId> CurrentParam { get; private set; }
        public object ParamValue { get; private set; }

        /// <summary>
        /// Packs ID, parameter ID, data length and the value in the platform's byte order. A value
        /// that does not fit is logged and its conversion error thrown, so nothing is sent; an
        /// unknown parameter ID or data type throws too.
        /// </summary>
        public void Setup(int parameterId, Object paramValue)
        {
            // A null result means the ID is unknown to the repository, which ends in the
            // ArgumentException below.
            CurrentParam = BatteryTrackerConfigurationRepository.ParameterInfoForId(parameterId);
            ParamValue = paramValue;

            if (CurrentParam != null)
            {
                // Sized by the parameter's DataLength rather than by its CLR type. The multi-byte
                // branches copy DataLength bytes from the start of BitConverter's output. If
                // DataLength is longer than the type, Array.Copy throws inside the try and is
                // reported as a value that does not fit.
                var dataBytes = new byte[CurrentParam.DataLength];

                // Write data depending on the type
                if (CurrentParam.DataType == typeof(byte))
                {
                    try
                    {
                        // Convert.ToByte range-checks its input, so a value of 300 throws an
                        // OverflowException. The bare throw below rethrows it with its original
                        // stack.
                        dataBytes[0] = Convert.ToByte(ParamValue);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit in a single byte");
                        throw;
                    }
                }
                else if (CurrentParam.DataType == typeof(sbyte))
                {
                    try
                    {
                        // The signed value is reinterpreted as a byte, so -1 is sent as 0xFF.
                        dataBytes[0] = (byte)Convert.ToSByte(ParamValue);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit into an sbyte");
                        throw;
                    }
                }
                else if (CurrentParam.DataType == typeof(UInt16))
                {
                    try
                    {
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(ParamValue)), dataBytes, CurrentParam.DataLength);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit into a UInt16");
                        throw;
                    }

                }
                else if (CurrentParam.DataType == typeof(UInt32))
                {
                    try
                    {
                        Array.Copy(BitConverter.GetBytes(Convert.ToUInt32(ParamValue)), dataBytes, CurrentParam.DataLength);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit into a UInt32");
                        throw;
                    }
                }
                else if (CurrentParam.DataType == typeof(Int16))
                {
                    try
                    {
                        Array.Copy(BitConverter.GetBytes(Convert.ToInt16(ParamValue)), dataBytes, CurrentParam.DataLength);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit into an Int16");
                        throw;
                    }
                }
                else if (CurrentParam.DataType == typeof(Int32))
                {
                    try
                    {
                        Array.Copy(BitConverter.GetBytes(Convert.ToInt32(ParamValue)), dataBytes, CurrentParam.DataLength);
                    }
                    catch
                    {
                        Console.WriteLine($"COMMUNICATION ERROR: Failed to convert value for a {CurrentParam.ParameterName} command. The value of {ParamValue} doesn't fit into an Int32");
                        throw;
                    }
                }
                else
                {
                    throw new Exception($"Invalid data format {CurrentParam.DataType}");
                }

                // Create the command to send with the command ID, param ID, and param value

                var paramIDAndValueBytes = new List<Byte> {
                    (byte)CommandId,
                    (byte)CurrentParam.ParameterId,
                    (byte)CurrentParam.DataLength,
                };

                paramIDAndValueBytes.AddRange(dataBytes);

                BytesToSend = paramIDAndValueBytes.ToArray();
            }
            else
            {
                throw new ArgumentException($"Invalid parameter ID {parameterId}");
            }
        }

        /// <summary>
        /// The payload is [parameter ID, length, data...]. The length byte at index 1 is never
        /// read; the parameter's size comes from the repository. An unknown parameter ID leaves
        /// paramInfo null, which throws at paramInfo.DataType.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            if (payload.Length < 3)
            {
                Console.WriteLine($"ERROR: {GetType().Name}: Expected payload length 3, got {payload.Length}");
                return null;
            }

            int parameterId = payload[0];
            var paramInfo = BatteryTrackerConfigurationRepository.ParameterInfoForId(parameterId);
            // Zero-extended, as a parameter may be sent in fewer bytes than its type holds (a
            // 2-byte uint, see Setup).
            var data = payload.Skip(2).Concat(new byte[4]).ToArray();

            Object value = null;

            // Write data depending on the type
            if (paramInfo.DataType == typeof(byte))
            {
                value = data.First();
            } else if (paramInfo.DataType == typeof(sbyte))
            {
                value = (sbyte)data.First();
            } else if (paramInfo.DataType == typeof(UInt16))
            {
                value = BitConverter.ToUInt16(data, 0);
            } else if (paramInfo.DataType == typeof(UInt32))
            {
                value = BitConverter.ToUInt32(data, 0);
            } else if (paramInfo.DataType == typeof(Int16))
            {
                value = BitConverter.ToInt16(data, 0);
            } else if (paramInfo.DataType == typeof(Int32))
            {
                value = BitConverter.ToInt32(data, 0);
            } else
            {
                throw new Exception($"Invalid data format {paramInfo.DataType}");
            }

            // Re-encoding through Setup makes BytesToSend match what this side would send for the
            // decoded value. The received bytes are not kept.
            Setup(parameterId, value);

            return this;
        }

        /// <summary>
        /// Carries CurrentParam so whoever awaits the task can tell which parameter failed.
        /// ErrorCode stays at its default.
        /// </summary>
        protected override void HandleFailure()
        {
            Console.WriteLine("Setting error result for WriteParameterCommand");
            SetResult(new WriteParameterResponse()
            {
                Parameter = this.CurrentParam,
                WasSuccessful = false
            });
        }

        /// <summary>
        /// A reply shorter than three bytes makes First() throw an InvalidOperationException. All
        /// three checks run and log independently. Success needs the right response ID, the
        /// parameter ID this command was set up with, and error code 0. CurrentParam must already
        /// be set by Setup.
        /// </summary>
        protected override Response ParseResponse(byte[] message)
        {
            var ret = true;
            // Command Response Format:
            // | CMD_ID | Param ID | ErrorCode |
            // 1 byte     1 byte     1 byte

            // Decode individual fields in the response
            var cmdId = message.Skip(WriteParameterResponseDecode.CommandOffset).Take(WriteParameterResponseDecode.CommandSize).First();
            var paramId = message.Skip(WriteParameterResponseDecode.ParameterIdOffset).Take(WriteParameterResponseDecode.ParameterIdSize).First();
            var errorCode = (ReadWriteParameterErrorCode) message.Skip(WriteParameterResponseDecode.StatusCodeLengthOffset).Take(WriteParameterResponseDecode.StatusCodeLengthSize).First();

            // Verify response
            if (cmdId != (byte)ResponseId)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid ResponseId: {0}. Expected {1}", cmdId, (byte)ResponseId);
            }
            if (paramId != (byte)CurrentParam.ParameterId)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid ParameterId: {0}. Expected {1}", paramId, (byte)CurrentParam.ParameterId);
            }
            if ((int)errorCode != 0)
            {
                ret = false;
                Console.WriteLine("ERROR: WriteParameter returned error code {0}", errorCode);
            }

            var resp = new WriteParameterResponse()
            {
                Parameter = this.CurrentParam,
                ErrorCode = errorCode,
                WasSuccessful = ret
            };

            return resp;
        }

        /*
         *  WRITE_PARAMETER - A device is asking battery to set a specific parameter
            Request Packet:
        Msg Type Param ID Param Length        Data
        |---1---+---1---+-------1--------|------n------|
            n corresponds to param length in the header

        Response packet:
        |--- 1 ---| ParamID | --------1---------------|
                         0         accepted
         */
        public override byte[] SimulateResponse(BLEResponse response)
        {
            // Throws an InvalidCastException for any other BLEResponse type. The result is exactly
            // the three bytes that ParseResponse reads.
            var resp = (WriteParameterBLEResponse)response;

            var result = new byte[3]; //1 + 1 + 1 bytes

            result[WriteParameterResponseDecode.CommandOffset] = (byte)ResponseId;
            result[WriteParameterResponseDecode.ParameterIdOffset] = resp.ParameterId;
            result[WriteParameterResponseDecode.StatusCodeLengthOffset] = (byte)resp.ErrorCode;

            return result;
        }

        /// <summary>
        /// Shared by ParseResponse and SimulateResponse, so the two sides agree on the reply
        /// layout.
        /// </summary>
        private class WriteParameterResponseDecode
        { 
            // Write Response constants
            public static int CommandOffset = 0;
            public static int CommandSize = 1;
            public static int ParameterIdOffset = 1;
            public static int ParameterIdSize = 1;
            public static int StatusCodeLengthOffset = 2;
            public static int StatusCodeLengthSize = 1;
        }
    }

    public class ReadParameterCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.ReadParameterCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.ReadParameterResponse;

        /// <summary>
        /// Uses the parameter's DefaultValue as the simulated reading. _currentParam must have been
        /// set by Setup first.
        /// </summary>
        override public BLEResponse DefaultBLEResponse
        {
            get
            {
                return new ReadParameterBLEResponse()
                {
                    ErrorCode = ReadWriteParameterErrorCode.Success,
                    ParameterId = (byte) _currentParam.ParameterId,
                    Value = _currentParam.DefaultValue
                };
            }
        }

        private BatteryConfiguration.ConfigurationData<ConfigurationParameterId> _currentParam;

        /// <summary>
        /// Builds a two-byte request of [command ID, parameter ID]. Reply parsing and simulation
        /// both depend on _currentParam being set here.
        /// </summary>
        public void Setup(int parameterId)
        {
            _currentParam = BatteryTrackerConfigurationRepository.ParameterInfoForId(parameterId);

            if (_currentParam != null)
            {
                BytesToSend = new byte[]
                {
                    (byte)CommandId,
                    (byte)_currentParam.ParameterId,
                };
            }
            else
            {
                throw new ArgumentException($"Invalid parameter ID {parameterId}");
            }
        }

        /// <summary>
        /// Exactly one byte, the parameter ID, is accepted after the command ID. Any other length
        /// returns null.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            if (payload.Length != 1)
            {
                Console.WriteLine($"ERROR: {GetType().Name}: Expected payload length 1, got {payload.Length}");
                return null;
            }

            int parameterId = payload[0];
            
            Setup(parameterId);

            return this;
        }

        /// <summary>
        /// Reports the failure as an unsuccessful ReadParameterResponse for the same parameter.
        /// </summary>
        protected override void HandleFailure()
        {
            Console.WriteLine("Setting result for ReadParameterCommand");
            SetResult(new ReadParameterResponse()
            {
                Parameter = this._currentParam,
                WasSuccessful = false
            });
        }

        /// <summary>
        /// The four header bytes are read with First(), outside the try, so a reply shorter than
        /// four bytes throws. Data is taken lazily, up to valueLength bytes, and may be shorter
        /// than that if the message ends early. A length mismatch is flagged, but conversion is
        /// still attempted.
        /// </summary>
        protected override Response ParseResponse(byte[] message)
        {
            var ret = true;
            // Command Response Format:
            // | CMD_ID | Param ID | Write Status | Length | Value (n bytes) | 
            // 1 byte     1 byte     1 byte       1 byte   n bytes

            // Decode individual fields in the response
            var cmdId = message.Skip(ReadParameterResponseDecode.CommandOffset).Take(ReadParameterResponseDecode.CommandSize).First();
            var paramId = message.Skip(ReadParameterResponseDecode.ParameterIdOffset).Take(ReadParameterResponseDecode.ParameterIdSize).First();
            var errorCode = message.Skip(ReadParameterResponseDecode.ErrorCodeOffset).Take(ReadParameterResponseDecode.ErrorCodeSize).First();
            var valueLength = message.Skip(ReadParameterResponseDecode.ValueLengthOffset).Take(ReadParameterResponseDecode.ValueLengthSize).First();
            var data = message.Skip(ReadParameterResponseDecode.ValueOffset).Take(valueLength);

            // Verify response
            if (cmdId != (byte)ResponseId)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid ResponseId: {0}. Expected {1}", cmdId, (byte)ResponseId);
            }
            if (paramId != (byte)_currentParam.ParameterId)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid ParameterId: {0}. Expected {1}", paramId, (byte)_currentParam.ParameterId);
            }
            if (errorCode != (int)(ReadWriteParameterErrorCode.Success))
            {
                ret = false;
                Console.WriteLine("ERROR: Received Error Code: {0}", errorCode);
            }
            if (valueLength != _currentParam.DataLength)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid data length: {0}. Expected {1}", valueLength, _currentParam.DataLength);
            }
            
            // Starts as the type's default value (0 for the integer types). That value is returned
            // when no data bytes arrived or when conversion fails.
            Object value = Activator.CreateInstance(_currentParam.DataType);

            try
            {
                // Too few bytes for the type makes BitConverter throw; the catch below turns that
                // into an unsuccessful response. For example, a UInt32 parameter answered with 2
                // data bytes logs an error and returns value 0.
                if (data.Any())
                {
                    // Write data depending on the type
                    if (value is Byte)
                    {
                        value = data.First();
                    }
                    else if (value is SByte)
                    {
                        value = (SByte)data.First();
                    }
                    else if (value is UInt16)
                    {
                        value = BitConverter.ToUInt16(data.ToArray(), 0);
                    }
                    else if (value is UInt32)
                    {
                        value = BitConverter.ToUInt32(data.ToArray(), 0);
                    }
                    else if (value is Int16)
                    {
                        value = BitConverter.ToInt16(data.ToArray(), 0);
                    }
                    else if (value is Int32)
                    {
                        value = BitConverter.ToInt32(data.ToArray(), 0);
                    }
                    else
                    {
                        throw new Exception($"Invalid data format {_currentParam.DataType}");
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("ERROR: Trying to convert ReadParameter response value. {0}. {1}", e.TargetSite, e.Message);
                ret = false;
            }

            var resp = new ReadParameterResponse()
            {
                Parameter = this._currentParam,
                Value = value,
                WasSuccessful = ret
            };

            return resp;
        }

        /*
         * A read response consists of response ID, param ID, status code,
         * param length and the data bytes
        
        |--- 1 ---|--- 1 ---| --------1---------------|--- 1 ---|----- n bytes ----|
         response   param ID         0          accepted param length      data
         */
        public override byte[] SimulateResponse(BLEResponse response)
        {
            // Sizes the message from _currentParam.DataLength, not from the response object. The
            // value is converted to the parameter's type before encoding.
            var resp = (ReadParameterBLEResponse)response;

            var dataBytes = new byte[4 + _currentParam.DataLength]; //1 + 1 + 1 + 1 + DataLength bytes

            dataBytes[ReadParameterResponseDecode.CommandOffset] = (byte)ResponseId;
            dataBytes[ReadParameterResponseDecode.ParameterIdOffset] = resp.ParameterId;
            dataBytes[ReadParameterResponseDecode.ErrorCodeOffset] = (byte)resp.ErrorCode;
            dataBytes[ReadParameterResponseDecode.ValueLengthOffset] = (byte)_currentParam.DataLength;

            // Picks the BitConverter.GetBytes overload whose single parameter is exactly DataType.
            // When none matches, the value bytes stay zero and only the header is meaningful.
            MethodInfo getBytes = typeof(BitConverter).GetMethod("GetBytes", new[] { _currentParam.DataType });

            if (getBytes == null)
            {
                Console.WriteLine("ERROR: Could not find BitConverter.GetBytes overload that takes type " + _currentParam.DataType.Name);
                return dataBytes;
            }

            var value = Convert.ChangeType(resp.Value, _currentParam.DataType);
            // The target argument is ignored because GetBytes is static. DataLength bytes are
            // copied from the start of its output.
            Array.Copy((Byte[])getBytes.Invoke(this, new object[] { value }), 0, dataBytes, ReadParameterResponseDecode.ValueOffset, _currentParam.DataLength);

            return dataBytes;
        }

        private class ReadParameterResponseDecode
        { 
            // Read Response constants
            public static int CommandOffset = 0;
            public static int CommandSize = 1;
            public static int ParameterIdOffset = 1;
            public static int ParameterIdSize = 1;
            public static int ErrorCodeOffset = 2;
            public static int ErrorCodeSize = 1;
            public static int ValueLengthOffset = 3;
            public static int ValueLengthSize = 1;
            public static int ValueOffset = 4;
        }
    }

    /// <summary>
    /// Bootloader commands are not retried. Their replies are two bytes, [response ID, status],
    /// where status 0 means success.
    /// </summary>
    public abstract class BootloaderCommand : BatteryTrackerCommand
    {
        public override bool ShouldRetry { get; } = false;
        public override BLEResponse DefaultBLEResponse { get; } = new BootloadBLEResponse()
        {
            Success = true
        };

        const int BootloaderCommandOffset = 0;
        const int BootloaderCommandSize = 1;

        const int BootloaderStatusOffset = 1;
        const int BootloaderStatusSize = 1;

        protected override Response ParseResponse(byte[] message)
        {
            var ret = true;
            // Command Response Format:
            // | CMD_ID | Ack Status |
            // 1 byte     1 byte

            // Decode individual fields in the response
            var cmdId = message.Skip(BootloaderCommandOffset).Take(BootloaderCommandSize).First();
            // A one-byte reply has no status byte, so First() throws here.
            var status = message.Skip(BootloaderStatusOffset).Take(BootloaderStatusSize).First();

            if (cmdId != (byte)ResponseId)
            {
                ret = false;
                Console.WriteLine("ERROR: Invalid ResponseId: {0}. Expected {1}", cmdId, (byte)ResponseId);
            }
            if (status != 0)
            {
                ret = false;
                Console.WriteLine("ERROR: Bootloader Error: {0}", status);
            }

            return new Response()
            {
                WasSuccessful = ret
            };
        }
    }

    public class EnterBootloadModeCommand : BootloaderCommand
    {

        public override CommandId CommandId { get; } = PelsaRix.CommandId.EnterBootloadModeCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.EnterBootloadModeResponse;

        /// <summary>
        /// Uses the base Setup, so the request is just the command ID.
        /// </summary>
        public override int Timeout { get; protected set; } = 10;
        /// <summary>
        /// Response will be (Command ID, Status code)
        /// </summary>
        public override byte[] SimulateResponse(BLEResponse response)
        {
            var resp = (BootloadBLEResponse)response;

            return new byte[] {
                (byte)ResponseId,
                Convert.ToByte(!resp.Success) //0 indicates success, need to reverse
            };
        }
    }

    /// <summary>
    /// The firmware data is carried unchanged after the command ID; no length or offset fields are
    /// added.
    /// </summary>
    public class WriteBootloadDataCommand : BootloaderCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.WriteBootloadDataCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.WriteBootloadDataResponse;

        public void Setup(byte[] data)
        {
            // For example, 287 data bytes give a 288-byte message and are accepted, while 288 data
            // bytes throw before BytesToSend is changed.
            if(data.Length > BatteryTrackerCommand.MaxMessageBytes - 1)
            {
                throw new Exception($"Attempted to load firmware image of size {data.Length} which is too big");
            }

            var msg = new List<byte>();
           
            msg.Add((byte)CommandId);
            msg.AddRange(data);

            BytesToSend = msg.ToArray();
        }

        /// <summary>
        /// The whole payload after the ID becomes the data. An empty payload returns null, and more
        /// than 287 bytes throws in Setup.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            if (payload.Length == 0)
            {
                Console.WriteLine($"ERROR: {GetType().Name}: Expected payload > 0, got {payload.Length}");
                return null;
            }

            Setup(payload);

            return this;
        }
        /// <summary>
        /// Response will be (Command ID, Status code)
        /// </summary>
        public override byte[] SimulateResponse(BLEResponse response)
        {
            
            var resp = (BootloadBLEResponse)response;

            return new byte[] {
                (byte)ResponseId,
                Convert.ToByte(!resp.Success) //0 indicates success, need to reverse
            };

        }
    }

    public class ExecuteBootloadCommand : BootloaderCommand
    {
        /// <summary>
        /// Replaces the bootloader default with a plain BLEResponse that requests a disconnect.
        /// </summary>
        public override BLEResponse DefaultBLEResponse
        {
            get
            {
                return new BLEResponse()
                {
                    ShouldDisconnect = true
                };
            }
        }
        public override CommandId CommandId { get; } = PelsaRix.CommandId.ExecuteBootloadCommand;

        public override int Timeout { get; protected set; } = 5;
    }
}
