/*
 * Base for RPC clients that send each command as XML over HTTP POST and read an XML reply whose
 * root carries Result and Message attributes. A CommandBuilder collects the arguments, and
 * CreateRequest wraps them in a versioned root and posts them either as plain XML or, when large
 * byte arrays were added, as multipart form data. Replies are handled in a blocking, a
 * callback-based or a Task-based style. Each style maps transport failures to NetworkException or
 * ProtocolException, and maps non-Success results to ServerException unless HandleServerError
 * accepts them. Only the callback style is counted for AllCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.IO;
using System.Text;
using System.Xml;
using Calbedex.Shared.Xml;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Globalization;

namespace NordeBex.ClientLib.RPC {
	public abstract class BaseClient {
		/// <summary>
		/// Default timeout = 60.0 sec
		/// </summary>
		protected int TimeoutMilis = 60000;
		static BaseClient() {
			// This is necessary to make system.net.webclient.downloaddata proxysettings work
			// See e.g. http://stackoverflow.com/questions/4622681/setting-proxy-in-wcf-http-client-and-c-sharp
			WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
		}
		protected string URL;
		protected Calbedex.Shared.Xml.Serializer serializer = new FlexCompatibleSerializer();
		/// <summary>
		/// A null url leaves URL unchanged instead of overwriting it.
		/// </summary>
		protected BaseClient(string url) {
			if (url != null)
				URL = url;
		}
		/// <summary>
		/// Returning true for a non-Success result suppresses the ServerException in the blocking
		/// and Task styles; in the callback style it suppresses both error and callback.
		/// </summary>
		public virtual bool HandleServerError(string result, string msg) {
			return false;
		}
		/// <summary>
		/// StringWriter reports UTF-16 by default; reporting UTF-8 makes XDocument.Save declare
		/// encoding="utf-8", matching the UTF-8 bytes that are posted.
		/// </summary>
		protected class UTF8tringWriter : StringWriter {
			public override Encoding Encoding {
				get {
					return Encoding.UTF8;
				}
			}
		}

		public class NetworkException : Exception {
			public NetworkException(string msg, Exception inner = null) : base(msg, inner) { }
		}
		public class ProtocolException : Exception {
			public ProtocolException(string msg, Exception inner = null) : base(msg, inner) { }
		}

		public class ServerException : Exception {
			public string ResultCode;
			public ServerException(string result, string msg) : base(msg) {
				ResultCode = result;
			}
			public override string ToString() {
				return "ServerException: " + ResultCode + ", " + Message;
			}
		}

		/// <summary>
		/// Builds one command as an element named after the command, holding the arguments as
		/// attributes or serialized children; version ends up on the wrapping root.
		/// </summary>
		protected class CommandBuilder {
			public CommandBuilder(string name, int version = 1) {
				xml = new XElement(name);
				this.version = version;
			}
			public CommandBuilder AddArgument<T>(string name, T value) {
				// Goes through RPCClientSerializer, so byte arrays of 32 bytes or more become
				// attachments instead of inline data.
				serializer.SerializeProperty(typeof(T), name, value, xml);
				return this;
			}
			public CommandBuilder AddArgumentSimple<T>(string name, T value) {
				// Uses the current culture's ToString; the overloads below win for string (null
				// becomes "") and for double and float, which are formatted invariantly, e.g. 1.5
				// as "1.5", not "1,5".
				xml.SetAttributeValue(name, value.ToString());
				return this;
			}
			public CommandBuilder AddArgumentSimple(string name, string value) {
				xml.SetAttributeValue(name, value == null ? "" : value);
				return this;
			}
			public CommandBuilder AddArgumentSimple(string name, double value) {
				xml.SetAttributeValue(name, value.ToString(CultureInfo.InvariantCulture));
				return this;
			}
			public CommandBuilder AddArgumentSimple(string name, float value) {
				xml.SetAttributeValue(name, value.ToString(CultureInfo.InvariantCulture));
				return this;
			}

			public Dictionary<string, byte[]> Attachments { get { return serializer.files; } }
			public XElement xml;
			public int version;

			protected class RPCClientSerializer : FlexCompatibleSerializer {
				public Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
				protected override void WriteBytes(XElement node, string attributeName, byte[] bytes) {
					if (bytes.Length < 32)
						base.WriteBytes(node, attributeName, bytes);
					else {
						// Mark as file attachment with a key for the "files" dictionary
						string key = "f" + files.Count;
						// Keys come from the dictionary size, so the first large array is stored
						// as "f0" with attribute value ":f0", the next as "f1", and each is later
						// sent as a part named by its key.
						node.SetAttributeValue(attributeName, ":" + key);
						files[key] = bytes;
					}
				}
			}
			protected RPCClientSerializer serializer = new RPCClientSerializer();
		}

		protected virtual HttpWebRequest CreateRequest(string url, string postdata) {
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.CreateDefault(new Uri(url));
			request.Timeout = TimeoutMilis;
			request.Method = "POST";
			// DOn't use unicode encoding, as it is erroneous whit Mono and handle UTF8 properly like this.
			request.ContentType = "application/x-www-form-urlencoded";
			byte[] postbytes = Encoding.UTF8.GetBytes(postdata);
			using(Stream requestStream = request.GetRequestStream()) {
				requestStream.Write(postbytes, 0, postbytes.Length);
			}
			return request;
		}
		protected virtual HttpWebRequest CreateRequest(string url, Dictionary<string, string> formFields, Dictionary<string, byte[]> binaries) {
			// The boundary is twelve dashes plus the hex hash of a fresh Guid, e.g.
			// "------------1a2b3c4d".
			string border = "------------" + Guid.NewGuid().GetHashCode().ToString("x");
			HttpWebRequest request = (HttpWebRequest)HttpWebRequest.CreateDefault(new Uri(url));
			request.Timeout = TimeoutMilis;
			request.Method = "POST";
			request.ContentType = "multipart/form-data; boundary=" + border;
			using(Stream rs = request.GetRequestStream()) {
				// Write text fields to request
				string texfieldtemplate = "--" + border + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}\r\n";
				// formFields may be null, but binaries must not be; each text field starts with
				// its own boundary line.
				if(formFields != null) foreach(KeyValuePair<string, string> field in formFields) {
					string fieldstring = string.Format(texfieldtemplate, field.Key, field.Value);
					var data = Encoding.UTF8.GetBytes(fieldstring);
					rs.Write(data, 0, data.Length);
				}
				var beginBoundaryBytes = Encoding.ASCII.GetBytes("--" + border + "\r\n");
				var endBoundaryBytes = Encoding.ASCII.GetBytes("--" + border + "--");
				byte[] linebreakBytes = Encoding.ASCII.GetBytes("\r\n");
				string fileheaderTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" + "Content-Type: application/octet-stream\r\n\r\n";
				// Each binary becomes a part whose name and filename are both its key, followed by
				// a line break; the closing "--boundary--" marker ends the body.
				foreach(KeyValuePair<string, byte[]> binary in binaries) {
					rs.Write(beginBoundaryBytes, 0, beginBoundaryBytes.Length);
					string header = string.Format(fileheaderTemplate, binary.Key, binary.Key);
					var fileheader = Encoding.UTF8.GetBytes(header);
					rs.Write(fileheader, 0, fileheader.Length);
					rs.Write(binary.Value, 0, binary.Value.Length);
					rs.Write(linebreakBytes, 0, linebreakBytes.Length);
				}
				rs.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
			}
			return request;
		}
		/// <summary>
		/// Generate a HttpWebRequest from a command object
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		protected HttpWebRequest CreateRequest(CommandBuilder command) {
			// Wraps the command in a root v element, e.g. version 2 of GetSalt becomes <v
			// version="2"><GetSalt .../></v>, saved without indentation.
			var root = new XDocument(new XElement("v"));
			root.Root.SetAttributeValue("version", command.version.ToString());
			root.Root.Add(command.xml);
			var sw = new UTF8tringWriter();
			root.Save(sw,SaveOptions.DisableFormatting);
			var xml = sw.ToString();
			// HttpClient method for working wi f multipart does not allow to set the order of the form fields...
			// until someone realised its problem, and submittet two bogusly wrong method calls to the httpwebrequest, 
			// working with Mono, but not with .Net. Lets go back to old school methods without encoding requirements.
			string url = URL + "/" + command.xml.Name;
			// Multipart is used only when there are attachments, with the XML then sent in a form
			// field named "xml"; otherwise the XML is the raw body.
			if( command.Attachments.Count>0 ) {
				var formL = new Dictionary<string, string>();
				formL.Add("xml",xml);
				return CreateRequest(url, formL, command.Attachments);
			}
			else return CreateRequest(url, xml);
		}

		/// <summary>
		/// Counts callback-style calls in flight; -1 marks a client that has fired AllCompleted and
		/// accepts no new calls.
		/// </summary>
		private int activeCallsCounter;
		/// <summary>
		/// Raised from DecrementActiveCalls, so only BeginSendCommandXml calls count towards it.
		/// </summary>
		public EventHandler AllCompleted;
		protected void IncrementActiveCalls() {
			if (activeCallsCounter < 0)
				throw new Exception("May not initiate new calls on this client after AllCompleted has been issued");
			Interlocked.Increment(ref activeCallsCounter);
		}

		protected void DecrementActiveCalls() {
			// Also throws after the latch to -1.
			if (activeCallsCounter <= 0)
				throw new InvalidOperationException("activeCallsCounter[" + activeCallsCounter + "] went out of sync!?");
			// Exceptions from AllCompleted handlers are swallowed here, so they never reach the
			// response callback that called this.
			try {
				// Only the call whose decrement reaches 0 fires. This only latches to -1 when an
				// AllCompleted handler is attached. Without one, the client can be reused.
				if (Interlocked.Decrement(ref activeCallsCounter) == 0 && AllCompleted != null) {
					activeCallsCounter = -1;
					AllCompleted(this, new EventArgs());
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Timeouts and connect failures become NetworkException; any other failure while creating,
		/// sending or parsing becomes ProtocolException, with the web status appended when there is
		/// one.
		/// </summary>
		protected virtual XElement SendCommandXml(CommandBuilder command) {
			XElement xe = null;
			try {
				using (WebResponse response = CreateRequest(command).GetResponse())
				using (var responsestream = response.GetResponseStream()) {
					// CheckCharacters false lets the reader accept characters that are not valid
					// in XML instead of failing.
					using (var reader = XmlReader.Create(responsestream, new XmlReaderSettings() { CheckCharacters = false, DtdProcessing = DtdProcessing.Parse, XmlResolver = null })) {
						xe = XElement.Load(reader);
					}
				}

			} catch (Exception e) {
				var webe = e as WebException;
				if (e is TimeoutException || webe != null && (webe.Status == WebExceptionStatus.Timeout || webe.Status == WebExceptionStatus.ConnectFailure))
					throw new NetworkException(e.Message, e);
				throw new ProtocolException(e.Message + (webe != null ? " status:" + webe.Status : ""), e);
			}
			// Anything other than "Success" is offered to HandleServerError before a
			// ServerException is thrown.
			var result = xe.Attribute("Result").Value;
			var message = xe.Attribute("Message").Value;
			if (result != "Success") {
				if (!HandleServerError(result, message))
					throw new ServerException(result, message);
			}
			return xe;
		}

		protected XElement SendCommandXmlSimple(int version, string command, params string[] args) {
			var cmd = new CommandBuilder(command, version);
			// Arguments are name/value pairs, and a trailing unpaired name is ignored, e.g.
			// ("a","1","b") sends only a="1".
			for (int i = 0; i < args.Length - 1; i += 2)
				cmd.AddArgumentSimple(args[i], args[i + 1]);
			return SendCommandXml(cmd);
		}

		protected T SendCommandSimple<T>(int version, string command, params string[] args) where T : new() {
			var xml = SendCommandXmlSimple(version, command, args);
			return serializer.Deserialize<T>(xml);
		}

		/// <summary>
		/// The call is counted before the request is built and counted down in the response
		/// callback's finally, or in the catch if building or starting the request fails. The body
		/// is written on the calling thread, and the response is handled on the thread that
		/// completes it.
		/// </summary>
		protected void BeginSendCommandXml(CommandBuilder command, Action<Exception, XElement> error, Action<XElement> callback) {
			IncrementActiveCalls();
			try {
				XElement xe = null;
				var req = CreateRequest(command);
				req.BeginGetResponse((x) => {
					try {
						using (var response = req.EndGetResponse(x))
						using (var responsestream = response.GetResponseStream())
						using (var reader = new StreamReader(responsestream)) {
							var response_txt = reader.ReadToEnd();
							try {    // Check server result 
								xe = XElement.Parse(response_txt);
							} catch (Exception e) {
								// The outer handler catches this and passes it to error wrapped in
								// a second ProtocolException.
								throw new ProtocolException("Failed reading response", e);
							}
							try {
								var result = xe.Attribute("Result").Value;
								var message = xe.Attribute("Message").Value;
								if (result != "Success") {
									if (!HandleServerError(result, message)) {
										if (error != null)
											error(new ServerException(result, message), command.xml);
									}
								} else {
									if (callback != null)
										callback(xe);
								}
							} catch (Exception e) {
								// Reached when Result or Message is missing or when callback
								// itself throws, including a deserialization failure in
								// BeginSendCommand; error then gets the raw exception.
								try {
									if (error != null)
										error(e, command.xml);
								} catch (Exception) {
								}
							}
						}
					} catch (Exception ex) {
						// Covers failures while reading the response; exceptions thrown by error
						// itself are swallowed.
						try {
							if (error != null)
								error(new ProtocolException(ex.Message, ex), command.xml);
						} catch (Exception) {
						}
					} finally {
						DecrementActiveCalls();
					}
				}, null);
			} catch (Exception ex) {
				// Failures before the response arrives, such as writing the body, are reported as
				// NetworkException.
				try {
					if (error != null)
						error(new NetworkException(ex.Message, ex), command.xml);
				} catch (Exception) {
				} finally {
					DecrementActiveCalls();
				}
			}
		}

		/// <summary>
		/// Same error mapping as SendCommandXml; the request body is still written synchronously
		/// before the first await.
		/// </summary>
		protected async Task<XElement> SendCommandXmlAsync(CommandBuilder command) {
			XElement xe;
			try {
				using (Stream responsestream = (await CreateRequest(command).GetResponseAsync()).GetResponseStream())
				using (var reader = XmlReader.Create(responsestream, new XmlReaderSettings() { CheckCharacters = false, DtdProcessing = DtdProcessing.Parse, XmlResolver = null })) {
					xe = XElement.Load(reader);
				}
			} catch (Exception e) {
				var webe = e as WebException;
				if (e is TimeoutException || webe != null && (webe.Status == WebExceptionStatus.Timeout || webe.Status == WebExceptionStatus.ConnectFailure))
					throw new NetworkException(e.Message, e);
				throw new ProtocolException(e.Message + (webe != null ? " status:" + webe.Status : ""), e);
			}
			var result = xe.Attribute("Result").Value;
			var message = xe.Attribute("Message").Value;
			if (result != "Success") {
				if (!HandleServerError(result, message))
					throw new ServerException(result, message);
			}
			return xe;
		}

		protected async Task<T> SendCommandAsync<T>(CommandBuilder command) where T : new() {
			var xml = await SendCommandXmlAsync(command);
			return serializer.Deserialize<T>(xml);
		}

		/// <summary>
		/// Returns void, so the caller cannot await completion or observe an exception from it.
		/// </summary>
		protected async void SendCommandBoxedAsync(CommandBuilder command) {
			await SendCommandXmlAsync(command);
		}

		protected async Task<T> SendCommandBoxedAsync<T>(CommandBuilder command) {
			var xml = await SendCommandXmlAsync(command);
			// Extracts a single boxed result instead of deserializing a whole object, so T needs
			// no new() constraint and may be a simple type.
			return (T)serializer.GetValue(typeof(T), "Value", Serializer.GetDBNull(), xml, "Response");
		}

		protected T SendCommand<T>(CommandBuilder command) where T : new() {
			var xml = SendCommandXml(command);
			return serializer.Deserialize<T>(xml);
		}

		protected void BeginSendCommand<T>(CommandBuilder command, Action<Exception, XElement> error, Action<T> callback) where T : new() {
			BeginSendCommandXml(command, error, (xml) => {
				callback(serializer.Deserialize<T>(xml));
			});
		}

		protected void BeginSendCommandBoxed(CommandBuilder command, Action<Exception, XElement> error, Action callback) {
			// The reply body is ignored; only success or failure is reported.
			BeginSendCommandXml(command, error, (xml) => {
				callback();
			});
		}

		protected void BeginSendCommandBoxed<T>(CommandBuilder command, Action<Exception, XElement> error, Action<T> callback) {
			BeginSendCommandXml(command, error, (xml) => {
				callback((T)serializer.GetValue(typeof(T), "Value", Serializer.GetDBNull(), xml, "Response"));
			});
		}


	}
}
