/*
 * Exercises BaseClient through a small subclass against an HttpListener on a free loopback port,
 * which each test instance starts. A background thread queues every request's path, content type
 * and body in requests, then answers with whatever Reply holds at that moment. Tests set Reply
 * first, then call the client synchronously, as a Task, or through Begin methods with error and
 * result handlers, which Call turns into a Task. Afterwards they read requests back in the order
 * sent. Dispose closes the listener, which makes GetContext throw and ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NordeBex.ClientLib.RPC;
using NordeBex.ClientLib.UserService;
using Xunit;

namespace NordeBex.ClientLib.Tests {
	/// <summary>
	/// BaseClient as the base of another RPC client, against a loopback listener that records each
	/// request and sends back Reply.
	/// </summary>
	public class BaseClientTests : IDisposable {
		/// <summary>
		/// Reply type with a nested object, a list and an enum, so one response checks that each of
		/// these is filled from the XML.
		/// </summary>
		public class Sample {
			public ViewUser User { get; set; }
			public List<int> Numbers { get; set; }
			public RemoteResponseExecutionResultEnum Kind { get; set; }
		}

		class SampleClient : BaseClient {
			public bool Swallow;
			public SampleClient(string url) : base(url) { }
			/// <summary>
			/// Its return value decides whether the handlers still run; the swallow test shows that
			/// true makes neither the error handler nor the callback run.
			/// </summary>
			public override bool HandleServerError(string result, string msg) {
				return Swallow;
			}
			public Sample Send() {
				// A CommandBuilder without a version writes version="1", and the command name
				// becomes the last path segment ("/rpc/Echo"), as the first test checks.
				return SendCommand<Sample>(new CommandBuilder("Echo").AddArgumentSimple("a", "1"));
			}
			public Task<Sample> SendAsync() {
				return SendCommandAsync<Sample>(new CommandBuilder("Echo").AddArgumentSimple("a", "1"));
			}
			public void BeginBoxed(Action<Exception, XElement> error, Action<int> callback) {
				BeginSendCommandBoxed<int>(new CommandBuilder("Count"), error, callback);
			}
			public void BeginData(byte[] data, Action<Exception, XElement> error, Action<XElement> callback) {
				// Version 2 shows up as version="2" in the body; the length of data decides
				// whether the bytes travel inline as base64 or as a multipart file part.
				BeginSendCommandXml(new CommandBuilder("Data", 2).AddArgument("data", data), error, callback);
			}
		}

		readonly HttpListener listener = new HttpListener();
		readonly ConcurrentQueue<(string Path, string ContentType, string Body)> requests = new();
		/// <summary>
		/// Volatile because the test thread writes it and the listener thread reads it; the default
		/// answers a boxed call with 0.
		/// </summary>
		volatile string Reply = "<Response Result=\"Success\" Message=\"\" Value=\"0\" />";
		readonly SampleClient client;

		/// <summary>
		/// Binding port 0 lets the system pick an unused port; the probe is stopped so that a
		/// listener, or a deliberately dead address in UserServiceTests, can use the number.
		/// </summary>
		internal static int FreePort() {
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public BaseClientTests() {
			string url = "http://127.0.0.1:" + FreePort() + "/rpc";
			listener.Prefixes.Add(url + "/");
			listener.Start();
			new Thread(() => {
				try {
					while (true) {
						var context = listener.GetContext();
						// The request is queued before the answer is written, so by the time a
						// client call completes its request is already in the queue.
						requests.Enqueue((context.Request.Url.AbsolutePath, context.Request.ContentType, new StreamReader(context.Request.InputStream).ReadToEnd()));
						var bytes = System.Text.Encoding.UTF8.GetBytes(Reply);
						context.Response.OutputStream.Write(bytes);
						context.Response.Close();
					}
				} catch (Exception) {
				}
			}) { IsBackground = true }.Start();
			client = new SampleClient(url);
		}

		public void Dispose() {
			listener.Close();
		}

		/// <summary>
		/// Adapts a Begin-style call: the error handler fails the Task with its exception and
		/// ignores the XElement, and the callback completes it with the result; WaitAsync turns a
		/// call that never answers into a TimeoutException after 30 seconds.
		/// </summary>
		internal static Task<T> Call<T>(Action<Action<Exception, XElement>, Action<T>> start) {
			var done = new TaskCompletionSource<T>();
			start((e, x) => done.TrySetException(e), r => done.TrySetResult(r));
			return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
		}

		[Fact]
		public async Task SyncAndTaskSendsFillNestedObjectListAndEnum() {
			Reply = "<Response Result=\"Success\" Message=\"\" Kind=\"AliasCollision\"><User ID=\"7\" EMail=\"a@b.example\" Created=\"2020-01-02T03:04:05Z\" /><Numbers><Item>1</Item><Item>2</Item></Numbers></Response>";
			// Both results are checked alike; Created ends in Z, so it must come back with
			// DateTimeKind.Utc.
			foreach (var reply in new[] { client.Send(), await client.SendAsync() }) {
				Assert.Equal(7, reply.User.ID);
				Assert.Equal("a@b.example", reply.User.EMail);
				Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), reply.User.Created);
				Assert.Equal(new List<int> { 1, 2 }, reply.Numbers);
				Assert.Equal(RemoteResponseExecutionResultEnum.AliasCollision, reply.Kind);
			}
			// Only the first queued request, the one from Send, is inspected; the one from
			// SendAsync stays in the queue.
			Assert.True(requests.TryDequeue(out var request));
			Assert.Equal("/rpc/Echo", request.Path);
			Assert.Equal("application/x-www-form-urlencoded", request.ContentType);
			Assert.EndsWith("<v version=\"1\"><Echo a=\"1\" /></v>", request.Body);
		}

		[Fact]
		public async Task BoxedValueIsReadFromValue() {
			Reply = "<Response Result=\"Success\" Message=\"\" Value=\"42\" />";
			Assert.Equal(42, await Call<int>(client.BeginBoxed));
		}

		[Fact]
		public async Task LongBytesGoOutAsMultipartAndShortOnesInline() {
			var data = new byte[40];
			data[0] = 0xAB;
			await Call<XElement>((error, callback) => client.BeginData(data, error, callback));
			await Call<XElement>((error, callback) => client.BeginData(new byte[] { 1, 2, 3 }, error, callback));
			// The 40-byte array was sent first: in the XML it appears as ":f0", which refers to
			// the multipart part named f0. The 3-byte array goes inline as base64, and AQID is the
			// encoding of 01 02 03.
			Assert.True(requests.TryDequeue(out var multipart));
			Assert.StartsWith("multipart/form-data; boundary=", multipart.ContentType);
			Assert.Contains("name=\"xml\";\r\n\r\n<?xml", multipart.Body);
			Assert.Contains("<v version=\"2\"><Data data=\":f0\" /></v>", multipart.Body);
			Assert.Contains("name=\"f0\"; filename=\"f0\"", multipart.Body);
			Assert.True(requests.TryDequeue(out var inline));
			Assert.Equal("application/x-www-form-urlencoded", inline.ContentType);
			Assert.EndsWith("<Data data=\"AQID\" /></v>", inline.Body);
		}

		[Fact]
		public async Task ServerErrorReachesErrorHandlerUnlessHandled() {
			Reply = "<Response Result=\"UnknownUser\" Message=\"no such user\" />";
			// A Result other than Success reaches the error handler as a ServerException whose
			// ResultCode is the Result and whose Message is the Message; the synchronous Send
			// throws the same.
			var e = await Assert.ThrowsAsync<BaseClient.ServerException>(() => Call<int>(client.BeginBoxed));
			Assert.Equal("UnknownUser", e.ResultCode);
			Assert.Equal("no such user", e.Message);
			Assert.Equal("UnknownUser", Assert.Throws<BaseClient.ServerException>(() => client.Send()).ResultCode);

			client.Swallow = true;
			int calls = 0;
			var completed = new TaskCompletionSource();
			// With Swallow set, no handler signals the end of the call, so the test waits for
			// AllCompleted and then checks that neither handler ran.
			client.AllCompleted += (s, a) => completed.SetResult();
			client.BeginBoxed((x, y) => calls++, v => calls++);
			await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
			Assert.Equal(0, calls);
		}

		[Fact]
		public async Task AllCompletedFiresOnceAfterTheLastCall() {
			int ended = 0, fired = 0, endedWhenFired = -1;
			var completed = new TaskCompletionSource();
			// The handler copies ended, so the test can tell that AllCompleted came after all
			// three callbacks and not after the first.
			client.AllCompleted += (s, a) => {
				fired++;
				endedWhenFired = ended;
				completed.TrySetResult();
			};
			for (int i = 0; i < 3; i++)
				client.BeginBoxed((e, x) => Interlocked.Increment(ref ended), v => Interlocked.Increment(ref ended));
			await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
			// The pause gives a second AllCompleted time to fire before fired is checked.
			await Task.Delay(200);
			Assert.Equal(1, fired);
			Assert.Equal(3, endedWhenFired);
			// Assert.Throws checks the exact type, so this requires BeginBoxed given null handlers
			// to throw System.Exception itself, synchronously.
			Assert.Throws<Exception>(() => client.BeginBoxed(null, null));
		}
	}
}
