// Stand-in for the relay server's API v001 under /dispatcher-webapp; it is not the real
// dispatcher. It keeps contents, statuses, data queues and pairings in memory, takes the calling
// device from the user name of the Basic Authorization header, checks no password and accepts no
// licence key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

/// <summary>
/// Serves the dispatcher routes from in-memory maps that all handlers share behind one lock. An
/// upload stores the text and, for each listed device, sets that device's status to 1 and queues an
/// element. A download needs such a status entry, and the queue returns only elements whose device
/// status is still 1. Pairings are keyed by channel and by a six-digit TAN that is drawn again
/// until it is unused. The licence-key routes answer 403 whenever a licenseKey query is present,
/// and the update route always does.
/// </summary>
static class RelayStub
{
	const int Uploaded = 1;

	public record Element(Guid SenderId, Guid ReceiverId, string Md5, string ContentId, string Identifier, long Created, long Priority);

	public record StatusEntry(Guid DeviceId, int Status);

	public record StatusList(List<StatusEntry> List);

	public class PairingStatus
	{
		public bool PairedByInitiator { get; set; }
		public bool PairedByInitiand { get; set; }
		public bool CommittedByInitiator { get; set; }
		public bool CommittedByInitiand { get; set; }
	}

	public class Pairing
	{
		public int Tan { get; set; }
		public Guid InitiatorId { get; set; }
		public Guid InitiandId { get; set; }
		public string Password { get; set; }
		public PairingStatus PairingStatus { get; } = new PairingStatus();
	}

	public static void Map(WebApplication app)
	{
		object gate = new object();
		var texts = new Dictionary<(string, string, string), string>();
		var statuses = new Dictionary<(string, string, string, Guid), int>();
		var queues = new List<(string Channel, Element Element)>();
		var pairings = new Dictionary<(string, int), Pairing>();
		RouteGroupBuilder api = app.MapGroup("/dispatcher-webapp/v001");

		api.MapPost("content/upload/{channel}/{md5}/{**devices}", async (HttpRequest request, string channel, string md5, string devices) =>
		{
			IFormCollection form = await request.ReadFormAsync();
			string contentId = form["contentId"];
			Guid sender = Caller(request);
			lock (gate)
			{
				texts[(channel, md5, contentId)] = form["content"];
				foreach (Guid device in DeviceList(devices))
				{
					statuses[(channel, md5, contentId, device)] = Uploaded;
					queues.Add((channel, new Element(sender, device, md5, contentId, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0)));
				}
			}
			return Results.Ok();
		});

		api.MapGet("content/download/{channel}/{md5}/{contentId}/{deviceId}", (string channel, string md5, string contentId, Guid deviceId) =>
		{
			lock (gate)
				return statuses.ContainsKey((channel, md5, contentId, deviceId)) ? Results.Text(texts[(channel, md5, contentId)]) : Results.NotFound();
		});

		api.MapGet("content/status/{channel}/{md5}/{contentId}/{**devices}", (string channel, string md5, string contentId, string devices) =>
		{
			lock (gate)
				return DeviceList(devices).Where(d => statuses.ContainsKey((channel, md5, contentId, d)))
					.Select(d => new StatusEntry(d, statuses[(channel, md5, contentId, d)])).ToList();
		});

		api.MapPut("content/status/{channel}/{md5}/{contentId}", (string channel, string md5, string contentId, StatusList body) =>
		{
			lock (gate)
				body.List.ForEach(s => statuses[(channel, md5, contentId, s.DeviceId)] = s.Status);
			return Results.Ok();
		});

		api.MapGet("content/queue/{channel}/{**devices}", (string channel, string devices) =>
		{
			List<Guid> listed = DeviceList(devices);
			lock (gate)
				return queues.Where(q => q.Channel == channel && listed.Contains(q.Element.ReceiverId)
						&& statuses[(channel, q.Element.Md5, q.Element.ContentId, q.Element.ReceiverId)] == Uploaded)
					.Select(q => q.Element).ToList();
		});

		api.MapGet("pairing/init/device", (HttpRequest request) =>
			request.Query.ContainsKey("licenseKey") ? Results.StatusCode(403) : Results.Text(Guid.NewGuid().ToString()));

		api.MapPut("pairing/update/{deviceId}", () => Results.StatusCode(403));

		api.MapGet("pairing/tan/{channel}/{initiatorDeviceId}", (string channel, Guid initiatorDeviceId) =>
		{
			lock (gate)
			{
				int tan;
				do
					tan = Random.Shared.Next(100000, 1000000);
				while (pairings.ContainsKey((channel, tan)));
				pairings[(channel, tan)] = new Pairing { Tan = tan, InitiatorId = initiatorDeviceId, Password = Guid.NewGuid().ToString("N") };
				return tan.ToString();
			}
		});

		IResult OnPairing(string channel, int tan, Func<Pairing, object> action)
		{
			lock (gate)
				return pairings.TryGetValue((channel, tan), out Pairing pairing) ? Results.Json(action(pairing)) : Results.NotFound();
		}

		api.MapGet("pairing/request/{channel}/{tan}/{isInitiator}", (HttpRequest request, string channel, int tan, bool isInitiator) =>
			OnPairing(channel, tan, pairing =>
			{
				if (isInitiator)
					pairing.PairingStatus.PairedByInitiator = true;
				else
				{
					pairing.PairingStatus.PairedByInitiand = true;
					pairing.InitiandId = Caller(request);
				}
				return pairing;
			}));

		api.MapGet("pairing/commit/{channel}/{tan}/{isInitiator}", (string channel, int tan, bool isInitiator) =>
			OnPairing(channel, tan, pairing =>
			{
				if (isInitiator)
					pairing.PairingStatus.CommittedByInitiator = true;
				else
					pairing.PairingStatus.CommittedByInitiand = true;
				return pairing.PairingStatus;
			}));

		api.MapGet("pairing/status/{channel}/{tan}/{isInitiator}", (string channel, int tan, bool isInitiator) =>
			OnPairing(channel, tan, pairing => pairing.PairingStatus));
	}

	static List<Guid> DeviceList(string devices)
	{
		return devices.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
	}

	/// <summary>
	/// The user name of the Basic Authorization header; the password is not checked.
	/// </summary>
	static Guid Caller(HttpRequest request)
	{
		string encoded = request.Headers.Authorization.ToString().Substring("Basic ".Length);
		return Guid.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split(':')[0]);
	}
}
