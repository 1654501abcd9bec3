/*
 * Frames the request and the reply for one device command. Every request starts with a subsystem
 * byte and a command byte, which each subclass supplies and Setup writes into BytesToSend.
 * ReceivedMessage checks that a reply echoes both bytes and carries exactly ResponseLength more
 * bytes, then stores the outcome in Result. Only a fully matching reply with a nonzero
 * ResponseLength reaches ParseResult, so subclasses can decode assuming the length has already
 * been checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    public abstract class UartCommand
    {
        protected abstract SubSystemId SubSystemId { get; }

        protected virtual byte CommandId { get; set; }
        /// <summary>
        /// Zero means no payload is expected, so a reply with any extra bytes fails the length
        /// check.
        /// </summary>
        protected virtual int ResponseLength { get { return 0; } }
		public virtual int MaxRetries { get; } = 2;
        public virtual int Timeout { get; } = 10;
        public virtual byte[] BytesToSend { get; protected set; }
        public virtual UartResponse Result { get; protected set; }
        protected BatteryTrackerEventRepository EventRepository { get; set; }
        public RaptorUartProtocolHandler ProtocolHandler { get; private set; }

        /// <summary>
        /// Subclasses override this to report that the link will drop after they run.
        /// </summary>
        public virtual bool ExpectsDisconnect { get { return false; }}
        public virtual bool CompletesWithScanResponse { get { return false; } }

        public UartCommand()
        {
            ProtocolHandler = new RaptorUartProtocolHandler();
        }

        public void ReceivedMessage(byte[] payload)
        {
            var isSuccess = true;

            // Too short to hold the two header bytes, so the method stops before reading them.
            if (payload.Length < 2)
            {
                Console.WriteLine("ERROR: Invalid length ({0}). Expected at least {1}!", payload.Length, 2);
                Result = new UartResponse() { WasSuccessful = false };
                return;
            }
            
            var subsystemId = payload.ElementAt(0);
            var commandId = payload.ElementAt(1);
            
            if (subsystemId != (byte)SubSystemId)
            {
                Console.WriteLine("ERROR: Invalid SubSystemId. Expected {0}, Got {1}!", SubSystemId, subsystemId);
                isSuccess = false;
            }
            
            if (commandId != CommandId)
            {
                Console.WriteLine("ERROR: Invalid CommandId. Expected {0}, Got {1}!", CommandId, commandId);
                isSuccess = false;
            }

            // Skip is lazy, so each Count call walks the payload again.
            var responsePayload = payload.Skip(2);
            if (ResponseLength != responsePayload.Count())
            {
                Console.WriteLine("ERROR: Invalid response length. Expected {0}, Got {1}", ResponseLength, responsePayload.Count());
                isSuccess = false;
            }

            // With a ResponseLength of 0, even a matching reply skips ParseResult and gets a plain
            // success response.
            if (isSuccess && ResponseLength > 0)
            {
                this.Result = ParseResult(responsePayload);
            }
            else
            {
                this.Result = new UartResponse() { WasSuccessful = isSuccess };
            }
        }

		public virtual void Setup()
		{
			this.BytesToSend = new [] 
			{
				(byte)this.SubSystemId,
				this.CommandId
			};
		}

		protected virtual UartResponse ParseResult(IEnumerable<byte> message)
		{
			return new UartResponse()
			{
				WasSuccessful = true
			};
		}
    }
}
