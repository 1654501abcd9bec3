/*
 * Drives one Raptor-protocol BLE tracker. DiscoverService resolves the communication service and
 * its write and notify characteristics. PrepareForCommunication then starts notifications, and
 * DriveCommand sends a command as header-prefixed packets and waits for the command's own task to
 * finish. OnValueUpdated handles each incoming notification: it feeds the bytes to a shared
 * RaptorProtocolHandler, which reassembles messages and keeps the last advertisement and the NACK
 * bytes. DriveCommand clears that handler before each command, and OnValueUpdated clears it after
 * each complete message. A NACK reply from the device makes the missing packets get rewritten, and
 * a RequiresNack status makes a NACK get sent back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System.Runtime.CompilerServices;
using System.Threading;
using Plugin.BLE.Abstractions;

namespace PelsaRix
{
	public class BatteryTrackerBLE
	{
		public static Guid RaptorCommServiceUuid { get; } = Guid.Parse("6B8B0001-62C3-11E5-9D70-FEFF819CDC9F");
		public static Guid RaptorReadCharacteristicUuid { get; } = Guid.Parse ("6B8B0002-62C3-11E5-9D70-FEFF819CDC9F");
		public static Guid RaptorWriteCharacteristicUuid { get; } = Guid.Parse ("6B8B0003-62C3-11E5-9D70-FEFF819CDC9F");

		public const int MIN_RSSI_FOR_CONNECTION = -105;

		private bool _isAndroid;
		/// <summary>
		/// Set only after notifications have started and cleared by TeardownCommunication. This
		/// lets a new PrepareForCommunication stop a subscription that a previous connection left
		/// running.
		/// </summary>
		private bool characteristicUpdatesStarted;

		public IDevice Device { get; }

		// nullable
		public string BroadcastSerialNumber {
			get {
				return LastAdvertisement?.SerialNumber;
			}
		}

		private IService Service { get; set; }
		private ICharacteristic OutToDevice { get; set; }
		private ICharacteristic InFromDevice { get; set; }
		private RaptorProtocolHandler ResponseHandler { get; }

		private byte[] NackBytes => ResponseHandler.NackBytes;
		public BatteryTrackerAdvertisement LastAdvertisement { get => ResponseHandler.LastAdvertisement; }
		public string CurrentFirmwareVersionString { get => ResponseHandler.CurrentFirmwareVersionString; }
		private byte[] ManufacturerId { get => LastAdvertisement?.ManufacturerId; }
		/// <summary>
		/// Combines the three firmware bytes of the last advertisement; for example, 1, 4 and 2
		/// give 1.4.2.
		/// </summary>
		public Dalrador.SemVer.SemanticVersion LastFirmwareVersion {
			get {
				var lastAdvert = LastAdvertisement;
				return new Dalrador.SemVer.SemanticVersion (lastAdvert.FirmwareVersionMajor,
					lastAdvert.FirmwareVersionMinor,
					lastAdvert.FirmwareVersionSubMinor);
			}
		}
		private int Rssi { get => Device.Rssi; }
		private Guid DeviceId { get => Device.Id; }

		/// <summary>
		/// The advertisement goes into the handler at once, so the serial number and firmware
		/// properties are usable right after construction.
		/// </summary>
		public BatteryTrackerBLE (IDevice dev, bool isAndroid, BatteryTrackerAdvertisement advertisement)
		{
			ResponseHandler = new RaptorProtocolHandler ();
			Device = dev;
			_isAndroid = isAndroid;
			UpdateAdvertisingData (advertisement);
		}

		/// <summary>
		/// Returns true only when the service and both characteristics are found. Any failure is
		/// logged, and the missing characteristics stay null.
		/// </summary>
		public async Task<bool> DiscoverService ()
		{
			Service = await Device.GetServiceAsync (RaptorCommServiceUuid);
			if (Service != null)
			{
				OutToDevice = await Service.GetCharacteristicAsync (RaptorWriteCharacteristicUuid);
				InFromDevice = await Service.GetCharacteristicAsync (RaptorReadCharacteristicUuid);
				if (InFromDevice != null && OutToDevice != null)
				{
					return true;
				} else
				{
					Console.WriteLine ("ERROR: " + BroadcastSerialNumber + ": Failed to find characteristics");
				}
			} else
			{
				Console.WriteLine ("ERROR: " + BroadcastSerialNumber + ": Service is null");
			}
			return false;
		}

		private void PrepareForNack ()
		{
			Console.WriteLine (BroadcastSerialNumber + ": " + "Preparing for NACK");
			ResponseHandler.SentNack ();
		}

		private NackCommand NackCommand (BatteryTrackerCommand command)
		{
			var cmd = new NackCommand ();
			cmd.Setup (command.ResponseId, NackBytes);
			return cmd;
		}

		public async Task PrepareForCommunication ()
		{
			// Need to teardown the listeners just in case we didn't exit communication using DisableNotifications
			if (characteristicUpdatesStarted)
			{
				Console.WriteLine ("Cleaning up communication setup from previous connection.");
				await TeardownCommunication ();
			}
            // InFromDevice is used here without a check, so DiscoverService must have succeeded
            // before this call.
            await TaskExtensions.OnMainThreadAsync(() => InFromDevice.StartUpdatesAsync());
            if (_isAndroid)
			{
				Console.WriteLine ($"{BroadcastSerialNumber}: " + "Delaying before allowing characteristic writes... because android");
				await Task.Delay (1000);
			}

			characteristicUpdatesStarted = true;
		}

		public async Task TeardownCommunication ()
        {
            Console.WriteLine("Stopping characteristic updates...");
            // Errors from stopping updates are only logged, so the started flag is cleared even
            // when the stop fails.
            await TaskExtensions.OnMainThreadAsync(async () =>
                                           {
                                               try
                                               {
                                                   await InFromDevice.StopUpdatesAsync();
                                                   Console.WriteLine("Finished stopping characteristic updates.");
                                               }
                                               catch (Exception ex)
                                               {
                                                   Console.WriteLine(ex);
                                               }
                                           });
            characteristicUpdatesStarted = false;
		}

		/// <summary>
		/// Cancellation is checked before any work and again before each packet. A null command,
		/// missing bytes, a missing write characteristic or a null split result each log a message
		/// and return without writing.
		/// </summary>
		public virtual async Task SendCommand (BatteryTrackerCommand command, CancellationToken token)
		{
			token.ThrowIfCancellationRequested ();

			if (command == null)
			{
				Console.WriteLine ("ERROR: " + BroadcastSerialNumber + ": Command is NULL");
				return;
			}

			// The IsSent check and its assignment happen together under the command's own lock, so
			// concurrent callers send a command at most once. The flag is set before the byte and
			// characteristic checks, so a later call returns early even if this one wrote nothing.
			lock (command.SendLock)
			{
				if (command.IsSent)
				{
					Console.WriteLine ("WARNING: " + BroadcastSerialNumber + ": Command (" + command.Name + ") is already sent");
					return;
				}
				command.IsSent = true;
			}

			if (command.BytesToSend == null)
			{
				Console.WriteLine ("ERROR: " + BroadcastSerialNumber + ": " + $"There weren't any bytes to send for the command {command.Name}");
				return;
			}
			if (OutToDevice == null)
			{
				Console.WriteLine ("ERROR: " + BroadcastSerialNumber + ": " + "OutToDevice is NULL when trying to send " + command.Name + "!");
				return;
			}

			// Split breaks the command bytes into header-prefixed packets, which are written in
			// order.
			var packets = ResponseHandler.PacketDecoder.Split (command.BytesToSend);
			if (packets == null)
			{
				Console.WriteLine ($"WARNING: {BroadcastSerialNumber}: " + "Didn't have any packets to send for command " + command.Name + ". Skipping...");
				return;
			}

			foreach (var packet in packets)
			{
				token.ThrowIfCancellationRequested ();
				await OutToDevice.WriteAsync (packet, token);
			}
		}

		/// <summary>
		/// Clears reassembly state left from earlier traffic, then routes notifications to this
		/// command only while it is in flight.
		/// </summary>
		public async Task DriveCommand (BatteryTrackerCommand command, CancellationToken token)
		{
			ResponseHandler.Cleanup ();
			// Kept in a variable so the exact same delegate can be unsubscribed in the finally
			// block.
			EventHandler<CharacteristicUpdatedEventArgs> onValueUpdated = (sender, eventArgs) =>
			{
				OnValueUpdated (sender, eventArgs, command);
			};
			InFromDevice.ValueUpdated += onValueUpdated;
			try
			{
				await SendCommand (command, token);

				// We need the command itself to be able to cancel itself. Hence the second token source here
				using var commandTimeoutSource = new CancellationTokenSource ();
				// The linked token cancels when either the caller's token or the per-command
				// source does. Its registration then calls CancelTask, so the awaited command task
				// ends.
				using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource (token, commandTimeoutSource.Token);
				using (linkedSource.Token.Register (() => command.CancelTask ()))
				{
					await command.Task.TimeoutAfter (TimeSpan.FromSeconds (command.Timeout), linkedSource);
				}
			} catch (Exception ex)
			{
				Console.WriteLine ("Error while transacting command: " + ex.Message);
				// The exception is logged and rethrown unchanged to the caller; the finally block
				// still runs first.
				throw;
			} finally
			{
				// Removed on every path, so notifications for a later command never reach this
				// one.
				InFromDevice.ValueUpdated -= onValueUpdated;

				if (command.IsPending)
				{
					Console.WriteLine ("Command is pending. Delaying to give time for response to come through....");
					await Task.Delay (250); // 200 Should be enough I think because there we considers the transaction complete
											// after the first packet is received. This is in case the first packet is received a bit
											// late and we have stopped listening for value updates.
					Console.WriteLine ("Finished delay.");
				}
			}
		}

		/// <summary>
		/// Each notification is one packet. When the handler reports a complete message, its
		/// payload goes to the command, which may return a follow-up command.
		/// </summary>
		private async void OnValueUpdated (object sender, CharacteristicUpdatedEventArgs e, BatteryTrackerCommand cmd)
		{
			var value = e.Characteristic.Value;
			var messageStatus = ResponseHandler.AddPacket (value);

			if (messageStatus == ReceivedMessageStatus.Complete)
			{
				var newCommand = cmd.ReceivedMessage (ResponseHandler.MessagePayload);
				// Cleared right after the payload is consumed, so the next packet starts a new
				// message.
				ResponseHandler.Cleanup ();
				if (newCommand is NackCommand)
				{
					// The first two NACK bytes form a bitmask in machine byte order, where a set
					// bit i means packet i arrived. For example, with 3 packets sent and a mask of
					// 0b101, only packet 1 is rewritten.
					var nackData = BitConverter.ToUInt16 (((NackCommand)newCommand).NackBytes, 0);
					// Splitting the same bytes again reproduces the sent packets, indexed to match
					// the mask bits.
					var sentPackets = ResponseHandler.PacketDecoder.Split (cmd.BytesToSend).ToArray ();
					for (var i = 0; i < sentPackets.Length; i++)
					{
						if ((nackData & (1 << i)) == 0)
						{
							var packet = sentPackets.ElementAt (i);
                            Console.WriteLine($"{BroadcastSerialNumber}: Re-Writing packet {i}: {BitConverter.ToString (packet)}");
							await OutToDevice.WriteAsync (packet);
						}
					}
				}
			} else if (messageStatus == ReceivedMessageStatus.RequiresNack)
			{
				// The handler is told a NACK was sent first. The NACK is then built from the
				// command's ResponseId and the handler's current NACK bytes.
				PrepareForNack ();
				var packets = ResponseHandler.PacketDecoder.Split (NackCommand (cmd).BytesToSend);
				foreach (var packet in packets)
				{
					await OutToDevice.WriteAsync (packet);
				}
			}
		}

		public void UpdateAdvertisingData (BatteryTrackerAdvertisement advData)
		{
			ResponseHandler.UpdateAdvert (advData);
		}

		/// <summary>
		/// Joins all manufacturer-specific records in their order; for example, records [1,2] and
		/// [3] give [1,2,3]. The joined bytes and the device RSSI go to the protocol handler for
		/// parsing. If there are no such records, the result is Invalid with a null advertisement.
		/// </summary>
		public static AdvertisingDataStatus ExtractAdvertisingData (IDevice device, out BatteryTrackerAdvertisement advertisement)
		{
			var maybeAdvertisementRecords = device.AdvertisementRecords.Where (ad => ad.Type == AdvertisementRecordType.ManufacturerSpecificData);
			var advertisementRecords = maybeAdvertisementRecords.ToList ();
			if (advertisementRecords.Empty ())
			{
				advertisement = null;
				return AdvertisingDataStatus.Invalid;
			}

			var aggregateData = advertisementRecords
				.Select (ad => ad.Data)
				.Aggregate ((acc, current) => acc.Concat (current).ToArray ());

			if (aggregateData == null)
			{
				Console.WriteLine ("WARNING: ManufacturerSpecificData is NULL!");
				advertisement = null;
			}

			return RaptorProtocolHandler.ExtractAdvertisingData (aggregateData, device.Rssi, out advertisement);
		}
	}
}
