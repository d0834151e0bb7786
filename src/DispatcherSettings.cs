/*
 * Supplies fixed device configurations for a desktop, a mobile and an admin device, plus the
 * dispatcher base address; each call returns a new struct value.
 */
using System;

namespace BraroNia.Network
{
	public class DispatcherSettings
	{
		/// <summary>
		/// Holds what a DispatcherClient constructor needs: the channel, and the device id and
		/// password that become its credentials.
		/// </summary>
		public struct DeviceConfiguration
		{
			public string Channel { get; set; }
			public string Password { get; set; }
			public Guid DeviceId { get; set; }
		};

		public static DeviceConfiguration PreSharedDesktop ()
		{
			return new DeviceConfiguration {
				Channel = "myDemoAppId",
				Password = "myDemoPassword",
				DeviceId = new Guid("00000003-0003-0003-0003-000000000003")
			};
		}

		public static DeviceConfiguration PreSharedMobile ()
		{
			return new DeviceConfiguration {
				Channel = "myDemoAppId",
				Password = "myDemoPassword",
				DeviceId = new Guid("00000004-0004-0004-0004-000000000004")
			};
		}

		public static DeviceConfiguration PreSharedAdmin()
		{
			return new DeviceConfiguration
			{
				Channel = "myAdminAppId",
				Password = "myAdminPassword",
				DeviceId = new Guid("00000006-0006-0006-0006-000000000006")
			};
		}

		public static string DispatcherURL ()
		{
			return "https://dispatcher-staging.example/dispatcher-webapp/";
		}
	}
}
