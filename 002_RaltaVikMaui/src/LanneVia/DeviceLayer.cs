/*
 * Collects status messages in memory and posts them as one JSON array to a heartbeat endpoint with
 * an api-key header. Init creates a single static instance whose timer calls Flush every interval
 * milliseconds, 60 s by default. Message only queues, while ImmediateMessage queues and then
 * flushes at once. The queue and the post share MessageLock, and the list is cleared only after a
 * successful post, so messages from a failed flush wait for the next one. Before Init, messages
 * are dropped and Flush does nothing.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Net;
using System.Timers;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RaltaVik;
using RaltaVik.Helpers;

namespace LanneVia
{
	public class DeviceLayer : IDisposable
	{
		private static DeviceLayer Current;
		private static readonly object MessageLock = new object();

		private readonly List<HeartBeatMessage> messageList;
		private readonly Timer timer;
		private readonly WebHeaderCollection header;

		/// <summary>
		/// Callbacks raised around each flush; Flushed fires only when the post succeeded.
		/// </summary>
		public static Action Flushing, Flushed;
		private string endpoint;

		public static void Init(string url, string token, int interval = 60000)
		{
			Current = new DeviceLayer(url, token, interval);
		}

		public static void Stop()
		{
			Current.Dispose();
		}

		private DeviceLayer(string url, string token, int interval)
		{
			endpoint = url;
			header = new WebHeaderCollection {{"api-key", token}};
			messageList = new List<HeartBeatMessage>();

			timer = new Timer(interval);
			timer.Elapsed += Flush;
			timer.Start();
		}

		/// <summary>
		/// Runs on a timer thread as well as from ImmediateMessage, and the lock keeps new messages
		/// out of the list between serialising and clearing it.
		/// </summary>
		public static void Flush(object sender = null, ElapsedEventArgs e = null)
		{
			if (Current == null)
				return;

			try
			{
				Flushing?.Invoke();
				lock (MessageLock)
				{
					var body = JsonConvert.SerializeObject(Current.messageList);
					var response = HTTP.GetBody(HTTP.Post(Current.endpoint, "application/json", Current.header, body));
					Current.messageList.Clear();
				}
				Flushed?.Invoke();
			}
			catch (Exception ex)
			{
				Logger.AddLog("HeartBeat Fail", ex, true);
			}
		}

		/// <summary>
		/// StringEnumConverter writes each member as its EnumMember string, so Sensor is sent as
		/// "HD-00-001" rather than its name.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public enum Serial
		{
			[EnumMember(Value = "System")] System,
			[EnumMember(Value = "Windows")] Windows,
			[EnumMember(Value = "HD-00-001")] Sensor,
			[EnumMember(Value = "1100077")] GUI = 1100077,
			[EnumMember(Value = "1100045")] Middleware = 1100045,
			[EnumMember(Value = "1100075")] Firmware = 1100075,
			[EnumMember(Value = "1100076")] LattepandaLayer = 1100076
		}

		/// <summary>
		/// These members have no EnumMember values, so they are written by name.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public enum MessageType
		{
			Critical,
			Error,
			Warning,
			Info,
			Status,
			Version,
			Heartbeat,
			CarCount,
			TBCarCount,
			ProximityCount,
			ShutterCount,
			SensorCount,
			SensorPosition,
			ShutterPosition
		}

		public static void ImmediateMessage(string message, MessageType type, Serial serial = Serial.GUI)
		{
			lock (MessageLock)
				Current?.messageList.Add(new HeartBeatMessage {type = type, value = message, serial = serial});
			Flush();
		}

		public static void Message(string message, MessageType type, Serial serial = Serial.GUI)
		{
			Logger.DeviceLayer(message, true);
			lock (MessageLock)
				Current?.messageList.Add(new HeartBeatMessage {type = type, value = message, serial = serial});
		}

		public void Dispose()
		{
			messageList.Clear();
			timer.Elapsed -= Flush;
			timer.Dispose();
		}

		/// <summary>
		/// One queued entry, with time stamped in UTC when the message is created, not when it is
		/// flushed.
		/// </summary>
		private class HeartBeatMessage
		{
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public string time;

			public Serial serial = Serial.GUI;
			public MessageType type = MessageType.Heartbeat;
			public string value = string.Empty;

			public HeartBeatMessage()
			{
				time = DateTime.UtcNow.ToString("s");
			}
		}
	}
}
