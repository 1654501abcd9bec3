/*
 * Simulates battery trackers on a fake BLE adapter. Packets the app sends are reassembled by a
 * protocol handler, turned into commands, logged, and answered with a configured reply, NACK,
 * disconnect or timeout. A response is looked up per tracker serial first, then globally, then
 * from the command's default, and is picked by how many times that command has been logged for
 * that serial. Pause holds responses until Resume replays them. Start must run before Pause,
 * Resume or Reset, because it creates the deferred-response list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Robotics.Mobile.Fake.Bluetooth.LE;
using XLabs.Ioc;
namespace PelsaRix
{
	public class FakeRaptor
	{
		/// <summary>
		/// Taken from FakeAdapter.ReceivedPackets in the constructor. That cast throws
		/// InvalidCastException if adapter is any other IAdapter.
		/// </summary>
		private IObservable<ReceivedPacket> raptorByteStream;

		private FakeRaptorProtocolHandler protocolHandler { get; }

		private BatteryTrackerCommandFactory commandFactory { get; }

		private BatteryTrackerRepository batteryTrackerRepo { get; set; }

		private IAdapter adapter { get; }

		private IDisposable rxSubscription { get; set; }

		private bool shouldRespond { get; set; }

		private bool isPaused { get; set; }

		private List<CommandLogEntry> commandLog { get; }

		public IObservable<CommandLogEntry> ReceivedCommandStream => receivedCommandStream;

		public IEnumerable<CommandLogEntry> CommandLog => commandLog;

		private Action<BatteryTrackerCommand> timeoutAction { get; set; }

		/// <summary>
		/// Maps a tracker serial to, for each command id, the ordered responses returned on that
		/// command's first, second and later calls.
		/// </summary>
		private Dictionary<string, Dictionary<CommandId, IEnumerable<BLEResponse>>> trackerExpectedResponses { get; }

		private Dictionary<CommandId, IEnumerable<BLEResponse>> globalResponses { get; }

		/// <summary>
		/// Stays null until Start creates it, so Resume or Reset before Start throws
		/// NullReferenceException.
		/// </summary>
		private List<DeferredResponse> deferredResponses { get; set; }

		private Subject<CommandLogEntry> receivedCommandStream { get; set; }

		private IDisposable loggingSubscription { get; set; }

		private IDisposable autoDiscoverySubscription { get; set; }

		/// <summary>
		/// The shared base for every advertisement. CurrentTime and ReceivedAt are fixed when this
		/// object is created, and GetAdvertisementForTracker overwrites SerialNumber in place.
		/// </summary>
		private BatteryTrackerAdvertisement defaultAdvertisement = new BatteryTrackerAdvertisement
		{
			ManufacturerId = new byte[2] { 1, 2 },
			SerialNumber = "TEST",
			FluidLevel = FluidLevel.FromInt(9),
			AmbientTemperature = Temperature.FromCelsius(32),
			Voltage = Voltage.FromMillivolts(12000u),
			BatteryAngle = Angle.FromDegrees(90),
			CurrentEventIndex = 0,
			FirmwareVersionMajor = 0,
			FirmwareVersionMinor = 17,
			FirmwareVersionSubMinor = 0,
			CurrentTime = DateTime.UtcNow,
			TimestampReconstructionBusy = false,
			LastImpactExceptionIndex = 0,
			LastPowerExceptionIndex = 0,
			ReceivedAt = DateTime.UtcNow,
			Rssi = -30
		};

		private BatteryTrackerAdvertisement globalAdvertisement;

		/// <summary>
		/// The firmware version the tracker runs, and advertises, once an executed bootload has
		/// restarted it. The bootload commands carry only the image, not its version, so a test or
		/// the launcher sets it; null keeps the advertised version.
		/// </summary>
		public Dalrador.SemVer.SemanticVersion? FirmwareVersionAfterBootload { get; set; }

		/// <summary>The firmware version each bootloaded tracker advertises, by serial.</summary>
		private readonly ConcurrentDictionary<string, Dalrador.SemVer.SemanticVersion> firmwareVersions = new ConcurrentDictionary<string, Dalrador.SemVer.SemanticVersion>();

		public FakeRaptor(BatteryTrackerCommandFactory commandFactory, BatteryTrackerRepository batteryTrackerRepo, IAdapter adapter)
		{
			this.commandFactory = commandFactory;
			this.batteryTrackerRepo = batteryTrackerRepo;
			this.adapter = adapter;
			protocolHandler = new FakeRaptorProtocolHandler();
			commandLog = new List<CommandLogEntry>();
			trackerExpectedResponses = new Dictionary<string, Dictionary<CommandId, IEnumerable<BLEResponse>>>();
			globalResponses = new Dictionary<CommandId, IEnumerable<BLEResponse>>();
			receivedCommandStream = new Subject<CommandLogEntry>();
			raptorByteStream = ((FakeAdapter)adapter).ReceivedPackets;
		}

		public void StartLogging()
		{
			// Disposes the previous subscription first, so repeated calls do not add each entry to
			// the log twice.
			loggingSubscription?.Dispose();
			loggingSubscription = receivedCommandStream.Subscribe(delegate(CommandLogEntry c)
			{
				// FindResponse counts these entries, so configured responses need logging on.
				commandLog.Add(c);
			});
		}

		public void StopLogging()
		{
			loggingSubscription?.Dispose();
		}

		public void EnableAutoDiscovery()
		{
		}

		public void DisableAutoDiscovery()
		{
			autoDiscoverySubscription?.Dispose();
		}

		/// <summary>
		/// Resets response state and replaces any earlier packet subscription. A null serials
		/// argument listens to every tracker; otherwise only packets whose BroadcastSerialNumber is
		/// listed are handled.
		/// </summary>
		public void Start(IEnumerable<string> serials = null)
		{
			EnableAutoDiscovery();
			StartLogging();
			shouldRespond = true;
			deferredResponses = new List<DeferredResponse>();
			isPaused = false;
			IObservable<ReceivedPacket> source = raptorByteStream;
			if (serials != null)
			{
				source = from m in source
					where serials.Contains(m.Raptor.BroadcastSerialNumber)
					select m;
			}
			rxSubscription?.Dispose();
			rxSubscription = source.Subscribe(delegate(ReceivedPacket packet)
			{
				ProcessBytes(packet);
			});
		}

		/// <summary>
		/// Leaves the packet subscription and logging in place. Commands are still logged, but
		/// ProcessBytes returns before any response is sent.
		/// </summary>
		public void Stop()
		{
			shouldRespond = false;
			isPaused = false;
		}

		public void Pause()
		{
			isPaused = true;
		}

		/// <summary>
		/// Replays held responses in arrival order, then empties the list.
		/// </summary>
		public void Resume()
		{
			isPaused = false;
			foreach (DeferredResponse deferredResponse in deferredResponses)
			{
				ProcessExpectedResponse(deferredResponse.Tracker, deferredResponse.ExpectedResponse, deferredResponse.ReceivedCommand);
			}
			deferredResponses.Clear();
		}

		public void SetTimeoutAction(Action<BatteryTrackerCommand> act)
		{
			timeoutAction = act;
		}

		public void SetupGlobalResponse(CommandId id, BLEResponse response)
		{
			SetupGlobalResponses(id, new BLEResponse[1] { response });
		}

		/// <summary>
		/// Also overwrites this command in every tracker map that already exists, so the latest
		/// global setup wins over earlier per-tracker setups. Trackers added later fall back to
		/// globalResponses anyway.
		/// </summary>
		public void SetupGlobalResponses(CommandId id, IEnumerable<BLEResponse> responses)
		{
			globalResponses[id] = responses;
			foreach (Dictionary<CommandId, IEnumerable<BLEResponse>> trackerResponses in trackerExpectedResponses.Values)
			{
				trackerResponses[id] = responses;
			}
		}

		/// <summary>
		/// Empties each tracker's map but keeps its serial key. It disposes the packet subscription
		/// and stops responding, but leaves logging subscribed; call Start again to resume
		/// handling.
		/// </summary>
		public void Reset()
		{
			trackerExpectedResponses.Values.ToList().ForEach(delegate(Dictionary<CommandId, IEnumerable<BLEResponse>> r)
			{
				r.Clear();
			});
			globalResponses.Clear();
			globalAdvertisement = null;
			commandLog.Clear();
			deferredResponses.Clear();
			rxSubscription?.Dispose();
			Stop();
		}

		public void SetupTrackerResponse(string serial, CommandId id, BLEResponse response)
		{
			SetupTrackerResponses(serial, id, new BLEResponse[1] { response });
		}

		public void SetupTrackerResponses(string serial, CommandId id, IEnumerable<BLEResponse> responses)
		{
			if (trackerExpectedResponses.ContainsKey(serial))
			{
				trackerExpectedResponses[serial][id] = responses;
				return;
			}
			Dictionary<CommandId, IEnumerable<BLEResponse>> trackerResponses = new Dictionary<CommandId, IEnumerable<BLEResponse>>();
			trackerResponses.Add(id, responses);
			trackerExpectedResponses.Add(serial, trackerResponses);
		}

		/// <summary>
		/// Returns until the handler reports a complete message. The payload's first byte is the
		/// command id, and the command is built for the tracker's last known firmware version.
		/// </summary>
		private void ProcessBytes(ReceivedPacket message)
		{
			byte[] bytes = message.Bytes;
			BatteryTrackerBLE raptor = message.Raptor;
			if (protocolHandler.AddPacket(bytes) != ReceivedMessageStatus.Complete)
			{
				return;
			}
			byte[] messagePayload = protocolHandler.MessagePayload;
			CommandId commandId = (CommandId)messagePayload[0];
			BatteryTrackerCommand batteryTrackerCommand = commandFactory.GenerateCommandForId(commandId, raptor.LastFirmwareVersion)?.SetupCommand(messagePayload);
			if (batteryTrackerCommand == null)
			{
				Console.WriteLine($"ERROR: Unknown command {commandId}");
				return;
			}
			receivedCommandStream.OnNext(new CommandLogEntry
			{
				Command = batteryTrackerCommand,
				Tracker = raptor
			});
			// The response paths call Cleanup on the handler themselves, so this branch calls it
			// directly before skipping them.
			if (!shouldRespond)
			{
				protocolHandler.Cleanup();
				return;
			}
			// The response is chosen on arrival even when paused, so its call count reflects
			// arrival order and not replay time.
			BLEResponse response = FindResponse(raptor.BroadcastSerialNumber, batteryTrackerCommand);
			if (isPaused)
			{
				deferredResponses.Add(new DeferredResponse
				{
					ReceivedCommand = batteryTrackerCommand,
					Tracker = raptor,
					ExpectedResponse = response
				});
			}
			else
			{
				ProcessExpectedResponse(raptor, response, batteryTrackerCommand);
			}
		}

		/// <summary>
		/// Checked in priority order: NACK, then disconnect, then timeout, and otherwise a
		/// simulated reply. Only the NACK path skips Cleanup.
		/// </summary>
		private void ProcessExpectedResponse(BatteryTrackerBLE raptor, BLEResponse expectedResponse, BatteryTrackerCommand receivedCommand)
		{
			if (expectedResponse.ShouldNack)
			{
				// Removes the packets the response marks as missing, then builds the NACK from the
				// handler's NackBytes for this command id.
				foreach (int missingPacketIndex in expectedResponse.MissingPacketIndices)
				{
					protocolHandler.RemovePacket(missingPacketIndex);
				}
				protocolHandler.SentNack();
				NackCommand nack = new NackCommand();
				nack.Setup(receivedCommand.CommandId, protocolHandler.NackBytes);
				Task.Run(delegate
				{
					SendPayload(raptor, nack.BytesToSend);
				});
			}
			else
			{
				protocolHandler.Cleanup();
				if (expectedResponse.ShouldDisconnect)
				{
					// Records the configured version for this serial, so later advertisements from
					// Advertise report it.
					if (receivedCommand is ExecuteBootloadCommand && FirmwareVersionAfterBootload is Dalrador.SemVer.SemanticVersion version)
					{
						firmwareVersions[raptor.BroadcastSerialNumber] = version;
					}
					// After the disconnect completes, the tracker re-advertises with only
					// CurrentTime set; Advertise fills every other field from the base.
					Task.Run(() => Disconnect(raptor).ContinueWith(delegate
					{
						Advertise(raptor.BroadcastSerialNumber, new BatteryTrackerAdvertisement
						{
							CurrentTime = DateTime.UtcNow
						});
					}));
				}
				else if (expectedResponse.ShouldTimeout)
				{
					Console.WriteLine("Invoking timeout action with time {0}", receivedCommand.Timeout);
					timeoutAction?.Invoke(receivedCommand);
				}
				else
				{
					// Sends on a worker task, so the simulated reply goes out after this packet
					// callback has returned.
					Task.Run(delegate
					{
						SendPayload(raptor, receivedCommand.SimulateResponse(expectedResponse));
					});
				}
			}
		}

		/// <summary>
		/// Merges newAdvertisement over the tracker's base advertisement. Null fields and
		/// value-type fields left at their default keep the base value. Arrays, values equal to the
		/// base, and strings, measurement units or non-default values that differ, take the new
		/// value. For example, Rssi 0 keeps the base -30, while Rssi -50 replaces it.
		/// </summary>
		public void Advertise(string serial, BatteryTrackerAdvertisement newAdvertisement = null)
		{
			// While this local is null, the base is always the default advertisement for the
			// serial, and a new device is created at the end.
			BatteryTrackerBLE batteryTrackerBLE = null;
			BatteryTrackerAdvertisement baseAdvertisement;
			if (batteryTrackerBLE == null)
			{
				baseAdvertisement = GetAdvertisementForTracker(serial);
			}
			else
			{
				baseAdvertisement = batteryTrackerBLE.LastAdvertisement;
			}
			BatteryTrackerAdvertisement mergedAdvertisement = new BatteryTrackerAdvertisement
			{
				SerialNumber = serial,
				CurrentTime = DateTime.UtcNow
			};
			// A null argument becomes a blank advertisement carrying only the serial, so every
			// other field falls back to the base.
			newAdvertisement ??= new BatteryTrackerAdvertisement
			{
				SerialNumber = serial
			};
			// Walks each public property of BatteryTrackerAdvertisement by reflection.
			PropertyInfo[] properties = typeof(BatteryTrackerAdvertisement).GetProperties();
			foreach (PropertyInfo propertyInfo in properties)
			{
				Type returnType = propertyInfo.GetMethod.ReturnType;
				object newValue = propertyInfo.GetValue(newAdvertisement);
				object baseValue = propertyInfo.GetValue(baseAdvertisement);
				if (newValue == null)
				{
					propertyInfo.SetValue(mergedAdvertisement, baseValue);
				}
				else if (returnType.IsArray)
				{
					propertyInfo.SetValue(mergedAdvertisement, newValue);
				}
				else if (!baseValue.Equals(newValue))
				{
					if (returnType.IsValueType)
					{
						if (Activator.CreateInstance(returnType).Equals(newValue))
						{
							propertyInfo.SetValue(mergedAdvertisement, baseValue);
						}
						else
						{
							propertyInfo.SetValue(mergedAdvertisement, newValue);
						}
					}
					else if (returnType == typeof(string))
					{
						propertyInfo.SetValue(mergedAdvertisement, newValue);
					}
					else if (returnType.IsSubclassOf(typeof(MeasurementUnit)))
					{
						propertyInfo.SetValue(mergedAdvertisement, newValue);
					}
				}
				else
				{
					propertyInfo.SetValue(mergedAdvertisement, newValue);
				}
			}
			// A bootloaded version overrides the merged fields. Each part is cast to byte, so in
			// the default unchecked context 256 would become 0.
			if (firmwareVersions.TryGetValue(serial, out Dalrador.SemVer.SemanticVersion firmwareVersion))
			{
				mergedAdvertisement.FirmwareVersionMajor = (byte)firmwareVersion.Major;
				mergedAdvertisement.FirmwareVersionMinor = (byte)firmwareVersion.Minor;
				mergedAdvertisement.FirmwareVersionSubMinor = (byte)firmwareVersion.Patch;
			}
			Console.WriteLine("RAPTOR: Sending Advertisment: " + BitConverter.ToString(RaptorProtocolHandler.AdvertisementToBytes(mergedAdvertisement)));
			if (batteryTrackerBLE == null)
			{
				((FakeAdapter)adapter).CreateDevice(mergedAdvertisement.Rssi, mergedAdvertisement);
			}
			else
			{
				((FakeAdapter)adapter).TriggerDeviceAdvertisement(batteryTrackerBLE.Device, mergedAdvertisement, mergedAdvertisement.Rssi);
			}
		}

		/// <summary>
		/// Does nothing when the adapter has no device with this serial.
		/// </summary>
		public void SendBytes(string serial, byte[] bytes)
		{
			((FakeAdapter)adapter).FindDevice(serial)?.Notify(bytes);
		}

		public void SendPayload(BatteryTrackerBLE tracker, byte[] payload)
		{
			// Splits the payload with the handler's packet decoder and notifies each packet in
			// order.
			GetPackets(tracker, payload).ToList().ForEach(delegate(byte[] packet)
			{
				SendBytes(tracker, packet);
			});
		}

		public void SendBytes(BatteryTrackerBLE tracker, byte[] bytes)
		{
			((FakeDevice)tracker.Device).Notify(bytes);
		}

		public IEnumerable<byte[]> GetPackets(BatteryTrackerBLE tracker, byte[] fullMessage)
		{
			return protocolHandler.PacketDecoder.Split(fullMessage);
		}

		/// <summary>
		/// Always yields true once the adapter disconnect has completed.
		/// </summary>
		public async Task<bool> Disconnect(BatteryTrackerBLE tracker)
		{
			await adapter.DisconnectDeviceAsync(tracker.Device);
			return true;
		}

		/// <summary>
		/// Changes the shared default, which affects every later advertisement. An unknown name or
		/// a non-assignable type is only logged. A null value throws, because GetType is called on
		/// it.
		/// </summary>
		public void SetDefaultAdvertisementField(string field, object value)
		{
			PropertyInfo property = defaultAdvertisement.GetType().GetProperty(field);
			if (property == null)
			{
				Console.WriteLine("ERROR: " + field + " property does not exist on " + defaultAdvertisement.GetType().Name);
			}
			else if (property.PropertyType.IsAssignableFrom(value.GetType()))
			{
				property.SetValue(defaultAdvertisement, value);
			}
			else
			{
				Console.WriteLine("ERROR: " + field + " must be type " + property.PropertyType.Name + "!");
			}
		}

		public void SetDefaultAdvertisementFields(Dictionary<string, object> properties)
		{
			foreach (KeyValuePair<string, object> property in properties)
			{
				SetDefaultAdvertisementField(property.Key, property.Value);
			}
		}

		/// <summary>
		/// Returns the shared default instance itself, not a copy, after setting its SerialNumber
		/// to serial.
		/// </summary>
		public BatteryTrackerAdvertisement GetAdvertisementForTracker(string serial)
		{
			BatteryTrackerAdvertisement advertisement;
			if (globalAdvertisement != null)
			{
				advertisement = defaultAdvertisement;
			}
			else
			{
				advertisement = defaultAdvertisement;
			}
			advertisement.SerialNumber = serial;
			return advertisement;
		}

		/// <summary>
		/// Before this is called, ProcessBytes has already logged the current command, so its first
		/// call has count 1 and gets responses[0]. With responses [A, B], calls 1, 2 and 3 get A, B
		/// and B, because the last one repeats. With logging off, count is 0 and ElementAt(-1)
		/// throws.
		/// </summary>
		private BLEResponse FindResponse(string serial, BatteryTrackerCommand command)
		{
			BLEResponse result = null;
			int count = commandLog.Count((CommandLogEntry c) => c.Tracker.BroadcastSerialNumber == serial && c.Command.CommandId == command.CommandId);
			if (trackerExpectedResponses.ContainsKey(serial) && trackerExpectedResponses[serial].ContainsKey(command.CommandId))
			{
				IEnumerable<BLEResponse> responses = trackerExpectedResponses[serial][command.CommandId];
				result = ((count > responses.Count()) ? responses.Last() : responses.ElementAt(count - 1));
			}
			else if (globalResponses.ContainsKey(command.CommandId))
			{
				IEnumerable<BLEResponse> responses = globalResponses[command.CommandId];
				result = ((count > responses.Count()) ? responses.Last() : responses.ElementAt(count - 1));
			}
			else
			{
				result = command.DefaultBLEResponse;
			}
			return result;
		}
	}
	public class FakeSettings : ISettings
	{
		/// <summary>
		/// Does nothing.
		/// </summary>
		public void GoToSettings()
		{
		}
	}
	public class FakeNavigation : INavigation
	{
		private Subject<string> subject;
		/// <summary>
		/// Nothing shown calls OnNext on the subject, and CloseApp completes with true at once.
		/// </summary>
		public IObservable<string> OnBackButtonPressed => subject;

		public FakeNavigation()
		{
			subject = new Subject<string>();
		}
		public Task<bool> CloseApp()
		{
			return Task.FromResult(result: true);
		}
	}
}
