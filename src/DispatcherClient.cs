/*
 * Talks to a dispatcher web service over HTTP to upload and download string content, exchange
 * per-device content status, read per-device data queues and run a TAN-based pairing between two
 * devices. Every call builds a path from the base address, the fixed API version and the call's
 * own arguments. It then sends that path through a fresh HttpClient carrying the shared
 * credentials and optional timeout. Content and queue calls rely on DeviceIds, whose first entry
 * stands for this device, while the pairing factory leaves DeviceIds null, so only the pairing
 * calls fit such a client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BraroNia.Network
{
	public class DispatcherClient
	{

		/// <summary>
		/// Path segment placed right after the base address in every URI built by CreateUri.
		/// </summary>
		private const string apiVersion = "v001";

		public readonly string DispatcherBaseAddress;
		public readonly NetworkCredential Credentials;
		public readonly string Channel;
		public readonly Guid [] DeviceIds;
        /// <summary>
        /// Request timeout in milliseconds handed to each HttpClient; left null, the HttpClient
        /// default applies.
        /// </summary>
        public int? Timeout = null;
        // Client for devices transmitting content
        DispatcherClient (string dispatcherBaseAddress, NetworkCredential credentials, string channel, Guid[] deviceIds)
		{
			// Trimming the trailing slash keeps CreateUri from producing a double slash before the
			// version segment.
			DispatcherBaseAddress = dispatcherBaseAddress.TrimEnd('/');
			Credentials = credentials;
			Channel = channel;
			DeviceIds = deviceIds;
		}


        /// <summary>
        /// Constructor for cases where the client can be chosen as Creator, e.g. for a mobile application.
        /// </summary>
        public DispatcherClient(string dispatcherBaseAddress, Guid accessingDeviceId, string password, string channel, Guid[] targetDeviceIds = null) : this(dispatcherBaseAddress, new NetworkCredential(accessingDeviceId.ToString(), password), channel, targetDeviceIds)
		{ }

        /// <summary>
        /// Rejects an empty array, so DeviceId has a first entry on clients built here.
        /// </summary>
        public static DispatcherClient CreateForContent(string dispatcherBaseAddress, NetworkCredential credentials, string channel, Guid[] deviceIds)
		{
			if (deviceIds.Length < 1) {
				throw new ApplicationException ("DispatcherClient: At least on DeviceId is required.");
			}
			return new DispatcherClient (dispatcherBaseAddress, credentials, channel, deviceIds);
		}

		public static DispatcherClient CreateForContent(string dispatcherBaseAddress, NetworkCredential credentials, string channel, Guid deviceId)
		{
			return new DispatcherClient (dispatcherBaseAddress, credentials, channel, new Guid[]{deviceId});
		}

		/// <summary>
		/// DeviceIds stays null, so DeviceId, the content calls and the queue calls cannot be used
		/// on this client; the pairing calls never touch it.
		/// </summary>
		public static DispatcherClient CreateForPairing(string dispatcherBaseAddress, NetworkCredential credentials, string channel)
		{
			return new DispatcherClient (dispatcherBaseAddress, credentials, channel, null);
		}

		/// <summary>
		/// The first configured id serves as this device's own id for single-device lookups.
		/// </summary>
		public Guid DeviceId {
			get { return DeviceIds [0]; }
		}

		/// <summary>
		/// The uppercase MD5 of the content and all configured device ids go into the path, while
		/// the content id and the text travel as multipart form fields; with two devices the path
		/// ends in content/upload/Channel/MD5/id1/id2.
		/// </summary>
		public void UploadString(string contentId, string content)
		{
			string md5 = MD5ChecksumForStringContent (content);
			string uri = CreateUri ("content/upload", Channel, md5, SlashSeparatedDeviceIds);

			Dictionary<string, string> postParameters = new Dictionary<string, string> ();
			postParameters.Add ("contentId", contentId);
			postParameters.Add ("content", content);

			CreateClient (uri).Post (postParameters);
		}

		public string DownloadString(string md5, string contentId)
		{
			string uri = CreateUri ("content/download", Channel, md5, contentId, DeviceId);
			return CreateClient (uri).Get ();
		}

		/// <summary>
		/// Fetches the status of all configured devices and picks the entry for DeviceId; if the
		/// response has none, ApplicationException is thrown.
		/// </summary>
		public ContentStatus ReceiveStatus(string md5, string contentId)
		{
			Dictionary<Guid, ContentStatus> allStatus = ReceiveAllStatus (md5, contentId);
			if (!allStatus.ContainsKey (DeviceId))
				throw new ApplicationException ("ReceiveStatus called for nonexistent content.");
			return allStatus [DeviceId];
		}

		public Dictionary<Guid, ContentStatus> ReceiveAllStatus(string md5, string contentId)
		{
			string uri = CreateUri ("content/status", Channel, md5, contentId, SlashSeparatedDeviceIds);
			List<ContentStatusWrapper> statusList = CreateClient (uri).Get ().JsonConvertTo<List<ContentStatusWrapper>> ();
			return SortByDeviceId (statusList);
		}

		/// <summary>
		/// Reports the same status for every configured device in one PUT with camel-cased JSON,
		/// e.g. {"list":[{"deviceId":"…","status":2}]} for Downloaded and one device.
		/// </summary>
		public void SendStatus(string md5, string contentId, ContentStatus status)
		{
			string uri = CreateUri ("content/status", Channel, md5, contentId);
            ContentStatusWrapperList statusList = new ContentStatusWrapperList(DeviceIds.Select(id => new ContentStatusWrapper(id, status)).ToList());
			CreateClient (uri).Put ("application/json", ToJson(statusList));
		}

		public List<DataQueueElement> ReceiveDataQueue()
		{
			// Always finds an entry, because SortForConfiguredDevices seeds a list, possibly
			// empty, for every configured id.
			return ReceiveAllDataQueues () [DeviceId];
		}

		public Dictionary<Guid, List<DataQueueElement>> ReceiveAllDataQueues()
		{
			string uri = CreateUri ("content/queue", Channel, SlashSeparatedDeviceIds);
			// The service returns the queues of all requested devices as one flat list; each
			// element's ReceiverId tells which device it belongs to.
			List<DataQueueElement> interleavedDataQueues = CreateClient (uri).Get ().JsonConvertTo<List<DataQueueElement>> ();
			return SortForConfiguredDevices (interleavedDataQueues);
		}

		/// <summary>
		/// A given licenseKey is appended as a query parameter; the plain-text reply must parse as
		/// a Guid, otherwise Guid.Parse throws FormatException.
		/// </summary>
		public Guid ReceiveInitialPairingDevice(string licenseKey = null)
		{
			string uri = CreateUri ("pairing/init/device");
			if (licenseKey != null)
				uri += string.Format ("?licenseKey={0}", licenseKey);
			return CreateClient (uri).Get ().ToGuid ();
		}

		public void UpdatePairingDevice(Guid deviceId, string licenseKey)
		{
			string uri = CreateUri ("pairing/update", deviceId);
			CreateClient(uri).Put("application/json", licenseKey);
		}

		public int RequestTAN(Guid initiatorDeviceId)
		{
			string uri = CreateUri ("pairing/tan", Channel, initiatorDeviceId);
			// The reply must be a decimal integer; other text makes Convert.ToInt32 throw
			// FormatException.
			return CreateClient(uri).Get().ToInt32();
		}

		public Pairing RequestPairing(int tan, bool isInitiator)
		{
			// tan and isInitiator become path segments through ToString, so tan 1234 as initiator
			// gives pairing/request/Channel/1234/True.
			string uri = CreateUri ("pairing/request", Channel, tan, isInitiator);
			return CreateClient (uri).Get ().JsonConvertTo<Pairing> ();
		}

		public PairingStatus CommitPairing(int tan, bool isInitiator)
		{
			string uri = CreateUri ("pairing/commit", Channel, tan, isInitiator);
			return CreateClient (uri).Get ().JsonConvertTo<PairingStatus> ();
		}

		public PairingStatus ReceivePairingStatus(int tan, bool isInitiator)
		{
			string uri = CreateUri ("pairing/status", Channel, tan, isInitiator);
            return CreateClient(uri).Get().JsonConvertTo<PairingStatus>();
		}

        /// <summary>
        /// GetMD5ChecksumHex yields 32 lowercase hex digits, uppercased here; UploadString puts
        /// this value where the download and status calls expect their md5 argument.
        /// </summary>
        public static string MD5ChecksumForStringContent(string content)
		{
			return content.GetMD5ChecksumHex().ToUpper();
		}

		/// <summary>
		/// Joins base address, version and each argument with slashes; with base B and arguments
		/// ("content/status", "ch", "ABC", "c1") the result is B/v001/content/status/ch/ABC/c1.
		/// </summary>
		string CreateUri(params object[] args)
		{
			return string.Join ("/", DispatcherBaseAddress, apiVersion, string.Join ("/", args));
		}

		/// <summary>
		/// A new client per request, each carrying the shared credentials; virtual so a subclass
		/// can return another HttpClient.
		/// </summary>
		protected virtual HttpClient CreateClient(string uri)
		{
			HttpClient client = new HttpClient (uri);
			client.Credentials = Credentials;
			if(Timeout.HasValue)
				client.Timeout = Timeout.Value;
			return client;
		}

		/// <summary>
		/// Camel-case naming turns List, DeviceId and Status into list, deviceId and status in the
		/// JSON.
		/// </summary>
		static string ToJson(object value)
		{
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
			return JsonConvert.SerializeObject(value, settings);
		}

		/// <summary>
		/// Two ids give id1/id2, one path segment per configured device.
		/// </summary>
		string SlashSeparatedDeviceIds {
            get { return string.Join("/", DeviceIds.Select(id => id.ToString()).ToList()); }
		}

		/// <summary>
		/// Seeds an empty list per configured id, then appends each element under its ReceiverId in
		/// received order; an element for an unconfigured receiver throws KeyNotFoundException.
		/// </summary>
		Dictionary<Guid, List<DataQueueElement>> SortForConfiguredDevices(List<DataQueueElement> interleavedDataQueues)
		{
			Dictionary<Guid, List<DataQueueElement>> dict = new Dictionary<Guid, List<DataQueueElement>> ();
			DeviceIds.ToList().ForEach (id => {
				dict.Add(id, new List<DataQueueElement>());
			});
			interleavedDataQueues.ForEach (e => {
				dict[e.ReceiverId].Add(e);
			});
			return dict;
		}

		/// <summary>
		/// A later entry for the same device overwrites an earlier one; devices missing from the
		/// response get no key.
		/// </summary>
		Dictionary<Guid, ContentStatus> SortByDeviceId(List<ContentStatusWrapper> contentStatus)
		{
			Dictionary<Guid, ContentStatus> dict = new Dictionary<Guid, ContentStatus> ();
			contentStatus.ForEach (s => {
				dict[s.DeviceId] = s.Status;
			});
			return dict;
		}

        /// <summary>
        /// Wraps the list so the PUT body is a JSON object with a list property rather than a bare
        /// array.
        /// </summary>
        public class ContentStatusWrapperList
        {
            public ContentStatusWrapperList(List<ContentStatusWrapper> list)
            {
                List = list;
            }

            public List<ContentStatusWrapper> List { get; set; }
        }

		public class ContentStatusWrapper
		{
			/// <summary>
			/// Lets Json.NET create instances when deserializing status lists.
			/// </summary>
			public ContentStatusWrapper ()
			{
			}

			public ContentStatusWrapper(Guid deviceId, ContentStatus status)
			{
				DeviceId = deviceId;
				Status = status;
			}

			public Guid DeviceId { get; set; }

			public ContentStatus Status { get; set; }

			public override string ToString()
			{
				return GetType().Name + "  " + JsonConvert.SerializeObject(this);
			}
		}
	}
}
