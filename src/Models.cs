/*
 * Data shapes exchanged as JSON with the dispatcher: queued content entries, a pairing with its
 * TAN, both device ids and a password, and the pairing's four progress flags.
 */
using System;
using Newtonsoft.Json;

namespace BraroNia.Network
{
	public struct DataQueueElement
	{
		public Guid SenderId { get; set; }

		public Guid ReceiverId { get; set; }

		/// <summary>
		/// Maps to the JSON name md5 rather than the property name.
		/// </summary>
		[JsonProperty(PropertyName="md5")]
		public string ChecksumMD5 { get; set; }

		public string ContentId { get; set; }

		public string Identifier { get; set; }

		public long Created { get; set; }

		public long Priority { get; set; }

		public override string ToString()
		{
			return GetType().Name + "  " + JsonConvert.SerializeObject(this);
		}
	}

	public class Pairing
	{
		public int TAN { get; set; }

		public Guid InitiatorId { get; set; }

		public Guid InitiandId { get; set; }

		public string Password { get; set; }

		/// <summary>
		/// Read from the JSON field pairingStatus.
		/// </summary>
		[JsonProperty(PropertyName = "pairingStatus")]
		public PairingStatus Status { get; set; }
	}

	public class PairingStatus
	{
		public bool PairedByInitiator { get; set; }

		public bool PairedByInitiand { get; set; }

		public bool CommittedByInitiator { get; set; }

		public bool CommittedByInitiand { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
