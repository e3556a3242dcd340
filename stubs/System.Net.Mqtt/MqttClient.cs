// Stand-in for the System.Net.Mqtt library, which no registry serves: a small MQTT 3.1.1 client over TCP
// (CONNECT with client id, will, clean session and keep-alive; SUBSCRIBE, UNSUBSCRIBE; PUBLISH at QoS 0
// and 1 both ways; PINGREQ; DISCONNECT). QoS 2 is served as QoS 1, as MaximumQualityOfService allows.
using System.Collections.Concurrent;
using System.IO;
using System.Net.Mqtt.Sdk.Bindings;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Mqtt
{
	public static class MqttClient
	{
		/// <summary>
		/// The binding argument is ignored in this stub, which always connects over plain TCP,
		/// unlike System.Net.Mqtt, which uses the binding it is given and only falls back to TCP
		/// when it is null.
		/// </summary>
		public static Task<IMqttClient> CreateAsync (string hostAddress, MqttConfiguration configuration, IMqttBinding binding = null) =>
			Task.FromResult<IMqttClient> (new TcpMqttClient (hostAddress, configuration));
	}

	class TcpMqttClient : IMqttClient
	{
		const byte Connect = 1, ConnAck = 2, Publish = 3, PubAck = 4, Subscribe = 8, SubAck = 9,
			Unsubscribe = 10, UnsubAck = 11, PingReq = 12, PingResp = 13, Disconnect = 14;

		readonly string hostAddress;
		readonly MqttConfiguration configuration;
		readonly Subject<MqttApplicationMessage> messages = new Subject<MqttApplicationMessage> ();
		readonly ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>> pending = new ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>> ();
		readonly SemaphoreSlim writeLock = new SemaphoreSlim (1, 1);
		TaskCompletionSource<byte[]> connAck;
		TcpClient tcp;
		Stream stream;
		Timer keepAlive;
		Task delivery = Task.CompletedTask;
		int packetId;
		int closed;

		public TcpMqttClient (string hostAddress, MqttConfiguration configuration)
		{
			this.hostAddress = hostAddress;
			this.configuration = configuration;
		}

		public event EventHandler<MqttEndpointDisconnected> Disconnected;

		public string Id { get; private set; }

		public bool IsConnected { get; private set; }

		public IObservable<MqttApplicationMessage> MessageStream => messages;

		public async Task ConnectAsync (MqttClientCredentials credentials, MqttLastWill will = null, bool cleanSession = false)
		{
			if (IsConnected)
				throw new MqttClientException ($"Client '{credentials.ClientId}' is already connected");

			var timeout = TimeSpan.FromSeconds (configuration.ConnectionTimeoutSecs);
			try {
				tcp = new TcpClient { NoDelay = true };
				await WithTimeout (tcp.ConnectAsync (hostAddress, configuration.Port), timeout).ConfigureAwait (false);
			} catch (Exception ex) when (!(ex is MqttClientException)) {
				tcp.Dispose ();
				throw new MqttClientException ($"Unable to reach the MQTT server at {hostAddress}:{configuration.Port}", ex);
			}

			stream = tcp.GetStream ();
			closed = 0;
			connAck = new TaskCompletionSource<byte[]> (TaskCreationOptions.RunContinuationsAsynchronously);
			Task.Run (ReadLoopAsync);

			var body = new MemoryStream ();
			WriteString (body, "MQTT");
			body.WriteByte (4);
			// The connect flags only ever carry clean session and will bits, and only the client
			// id of the credentials is written below, so this stub never sends a user name or
			// password, unlike System.Net.Mqtt, which sends those the credentials hold.
			var flags = (byte)(cleanSession ? 0x02 : 0);
			if (will != null)
				flags |= (byte)(0x04 | ((byte)Cap (will.QualityOfService) << 3) | (will.Retain ? 0x20 : 0));
			body.WriteByte (flags);
			WriteUInt16 (body, configuration.KeepAliveSecs);
			WriteString (body, credentials.ClientId);
			if (will != null) {
				WriteString (body, will.Topic);
				WriteUInt16 (body, (ushort)will.Message.Length);
				body.Write (will.Message, 0, will.Message.Length);
			}

			byte[] ack;
			try {
				await SendAsync (Connect << 4, body).ConfigureAwait (false);
				ack = await WithTimeout (connAck.Task, timeout).ConfigureAwait (false);
			} catch (MqttClientException) {
				Close (null);
				throw;
			}

			if (ack[1] != 0) {
				Close (null);
				throw new MqttClientException ($"The MQTT server refused client '{credentials.ClientId}' (return code {ack[1]})");
			}

			Id = credentials.ClientId;
			IsConnected = true;
			if (configuration.KeepAliveSecs > 0) {
				var period = TimeSpan.FromSeconds (configuration.KeepAliveSecs);
				keepAlive = new Timer (_ => SendAsync (PingReq << 4, new MemoryStream ()).ContinueWith (t => t.Exception), null, period, period);
			}
		}

		public async Task SubscribeAsync (string topicFilter, MqttQualityOfService qos)
		{
			var id = NextPacketId ();
			var body = new MemoryStream ();
			WriteUInt16 (body, id);
			WriteString (body, topicFilter);
			body.WriteByte ((byte)Cap (qos));

			var ack = await RequestAsync (id, (Subscribe << 4) | 0x02, body).ConfigureAwait (false);
			if (ack[2] == 0x80)
				throw new MqttClientException ($"The MQTT server refused the subscription to '{topicFilter}'");
		}

		public Task UnsubscribeAsync (params string[] topics)
		{
			var id = NextPacketId ();
			var body = new MemoryStream ();
			WriteUInt16 (body, id);
			foreach (var topic in topics)
				WriteString (body, topic);

			return RequestAsync (id, (Unsubscribe << 4) | 0x02, body);
		}

		public Task PublishAsync (MqttApplicationMessage message, MqttQualityOfService qos, bool retain = false)
		{
			qos = Cap (qos);
			var id = qos == MqttQualityOfService.AtMostOnce ? (ushort)0 : NextPacketId ();
			var body = new MemoryStream ();
			WriteString (body, message.Topic);
			if (id != 0)
				WriteUInt16 (body, id);
			body.Write (message.Payload, 0, message.Payload.Length);

			var header = (Publish << 4) | ((byte)qos << 1) | (retain ? 1 : 0);
			return id == 0 ? SendAsync (header, body) : RequestAsync (id, header, body);
		}

		public async Task DisconnectAsync ()
		{
			if (!IsConnected)
				return;

			try {
				await SendAsync (Disconnect << 4, new MemoryStream ()).ConfigureAwait (false);
			} finally {
				Close (new MqttEndpointDisconnected (DisconnectedReason.SelfDisconnected));
			}
		}

		public void Dispose ()
		{
			DisconnectAsync ().ContinueWith (t => t.Exception).Wait ();
			writeLock.Dispose ();
		}

		async Task<byte[]> RequestAsync (ushort id, int header, MemoryStream body)
		{
			var ack = new TaskCompletionSource<byte[]> (TaskCreationOptions.RunContinuationsAsynchronously);
			pending[id] = ack;
			try {
				await SendAsync (header, body).ConfigureAwait (false);
				return await WithTimeout (ack.Task, TimeSpan.FromSeconds (configuration.WaitTimeoutSecs)).ConfigureAwait (false);
			} finally {
				pending.TryRemove (id, out _);
			}
		}

		async Task SendAsync (int header, MemoryStream body)
		{
			var packet = new MemoryStream ();
			packet.WriteByte ((byte)header);
			var length = (int)body.Length;
			do {
				var digit = (byte)(length % 128);
				length /= 128;
				packet.WriteByte (length > 0 ? (byte)(digit | 0x80) : digit);
			} while (length > 0);
			body.WriteTo (packet);

			await writeLock.WaitAsync ().ConfigureAwait (false);
			try {
				if (closed != 0)
					throw new MqttClientException ("The MQTT client is not connected");
				await stream.WriteAsync (packet.GetBuffer (), 0, (int)packet.Length).ConfigureAwait (false);
				await stream.FlushAsync ().ConfigureAwait (false);
			} catch (IOException ex) {
				throw new MqttClientException ("The MQTT connection was lost", ex);
			} catch (ObjectDisposedException ex) {
				throw new MqttClientException ("The MQTT connection was lost", ex);
			} finally {
				writeLock.Release ();
			}
		}

		async Task ReadLoopAsync ()
		{
			var reason = "The MQTT server closed the connection";
			try {
				while (true) {
					var header = await ReadBytesAsync (1).ConfigureAwait (false);
					int length = 0, multiplier = 1;
					byte digit;
					do {
						digit = (await ReadBytesAsync (1).ConfigureAwait (false))[0];
						length += (digit & 0x7F) * multiplier;
						multiplier *= 128;
					} while ((digit & 0x80) != 0);

					var body = await ReadBytesAsync (length).ConfigureAwait (false);
					await ReceiveAsync ((byte)(header[0] >> 4), (byte)(header[0] & 0x0F), body).ConfigureAwait (false);
				}
			} catch (Exception ex) {
				if (!(ex is EndOfStreamException))
					reason = ex.Message;
			}

			Close (new MqttEndpointDisconnected (DisconnectedReason.RemoteDisconnected, reason));
		}

		async Task ReceiveAsync (byte type, byte flags, byte[] body)
		{
			switch (type) {
			case ConnAck:
				connAck.TrySetResult (body);
				break;
			case PubAck:
			case SubAck:
			case UnsubAck:
				if (pending.TryGetValue ((ushort)((body[0] << 8) | body[1]), out var ack))
					ack.TrySetResult (body);
				break;
			case Publish:
				var topicLength = (body[0] << 8) | body[1];
				var topic = Encoding.UTF8.GetString (body, 2, topicLength);
				var offset = 2 + topicLength;
				if (((flags >> 1) & 0x03) != 0) {
					var ackBody = new MemoryStream ();
					ackBody.Write (body, offset, 2);
					offset += 2;
					await SendAsync (PubAck << 4, ackBody).ConfigureAwait (false);
				}

				var payload = new byte[body.Length - offset];
				Buffer.BlockCopy (body, offset, payload, 0, payload.Length);
				var message = new MqttApplicationMessage (topic, payload);
				// Delivered in order, off the reading loop, so that a subscriber may wait on an acknowledgement.
				delivery = delivery.ContinueWith (_ => messages.OnNext (message), TaskScheduler.Default);
				break;
			case PingResp:
				break;
			default:
				throw new MqttClientException ($"Unexpected MQTT packet type {type}");
			}
		}

		async Task<byte[]> ReadBytesAsync (int count)
		{
			var buffer = new byte[count];
			for (var read = 0; read < count;) {
				var n = await stream.ReadAsync (buffer, read, count - read).ConfigureAwait (false);
				if (n == 0)
					throw new EndOfStreamException ();
				read += n;
			}
			return buffer;
		}

		void Close (MqttEndpointDisconnected disconnected)
		{
			if (Interlocked.Exchange (ref closed, 1) != 0)
				return;

			var wasConnected = IsConnected;
			IsConnected = false;
			keepAlive?.Dispose ();
			tcp.Dispose ();
			var error = new MqttClientException (disconnected?.Message ?? "The MQTT connection was closed");
			connAck.TrySetException (error);
			foreach (var ack in pending.Values)
				ack.TrySetException (error);

			if (wasConnected && disconnected != null)
				Disconnected?.Invoke (this, disconnected);
		}

		ushort NextPacketId () => (ushort)(Interlocked.Increment (ref packetId) % ushort.MaxValue + 1);

		MqttQualityOfService Cap (MqttQualityOfService qos) =>
			qos > configuration.MaximumQualityOfService ? configuration.MaximumQualityOfService : qos;

		static async Task<T> WithTimeout<T> (Task<T> task, TimeSpan timeout)
		{
			await WithTimeout ((Task)task, timeout).ConfigureAwait (false);
			return task.Result;
		}

		static async Task WithTimeout (Task task, TimeSpan timeout)
		{
			if (await Task.WhenAny (task, Task.Delay (timeout)).ConfigureAwait (false) != task)
				throw new MqttClientException ("The MQTT operation timed out", new TimeoutException ());
			try {
				await task.ConfigureAwait (false);
			} catch (Exception ex) when (!(ex is MqttClientException)) {
				throw new MqttClientException (ex.Message, ex);
			}
		}

		static void WriteString (Stream stream, string value)
		{
			var bytes = Encoding.UTF8.GetBytes (value);
			WriteUInt16 (stream, (ushort)bytes.Length);
			stream.Write (bytes, 0, bytes.Length);
		}

		static void WriteUInt16 (Stream stream, ushort value)
		{
			stream.WriteByte ((byte)(value >> 8));
			stream.WriteByte ((byte)value);
		}
	}
}
