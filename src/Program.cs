/*
 * Reads messages from an inbound queue, posts each one to a remote transformation HTTP endpoint,
 * and writes the transformed result to an outbound endpoint. Initialize creates both endpoints and
 * registers the per-message handler, and Stop disposes them. Inbound tags are written to the
 * outbound side before the HTTP call. A single-body response becomes one outbound message, while a
 * multipart response becomes one message per part. One HttpClient, created in the constructor, is
 * shared by every message.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Foundry.IntegrationGateway.Common;
using Foundry.IntegrationGateway.Common.ClientApi;

namespace Foundry.IntegrationGateway.Components.TransformationService
{
    public class Program : Starter
    {
        public static void Main(string[] args)
        {
            Start<Program>(args);
        }

        protected override void Initialize(string[] args = null)
        {
            _fromMq = App<MqSettings>.Instance.CreateFromEndPoint();
            _toMq = App<MqSettings>.Instance.CreateToEndPoint();

            // look for some messages to read:
            _fromMq.ReadFrom(payload =>
            {
                var message = System.Text.Encoding.Default.GetString(payload);

                // This runs before the request is built, so the tags are written even when the
                // transformation call later throws.
                _toMq.WriteTags(App<Settings>.Instance.EnrichInbound(_fromMq.Tags, message));

                // call the transformation service
                var request = new HttpRequestMessage(HttpMethod.Post, App<Settings>.Instance.TransformationServiceHost.Trim('/') + $"/api/Transformation/Transform?MapName={App<Settings>.Instance.MapName}&TransformationName={App<Settings>.Instance.TransformationName}&Translate=false&Validate=false");

                request.CreateAuthenticationHeader(App<Settings>.Instance.CertificateId, App<Settings>.Instance.PublicKey);

                request.Content = new StringContent(message);
                // Blocking on Result keeps the handler synchronous, so it returns a status only
                // after the response has arrived.
                var response = _client.SendAsync(request).Result;
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status throws instead of returning Success, and the exception
                    // carries the status code, the response body and the original message.
                    throw new BusinessWebException(response.StatusCode, response.Content.ReadAsStringAsync().Result, message);
                }

                if (!response.Content.IsMimeMultipartContent())
                {
                    string result = response.Content.ReadAsStringAsync().Result;

                    _toMq.WriteTo(System.Text.Encoding.Default.GetBytes(result), App<Settings>.Instance.EnrichOutbound(_toMq.Tags, result));
                    ReportConsole($"{payload.Length} bytes read from [{_fromMq.ReadFromQueueName}] - Transformed - {result.Length} bytes written to [{_toMq.WriteToExchangeName}]");
                }
                else
                {
                    // Each part is decoded as text and written separately, so three parts produce
                    // three outbound messages.
                    var streamProvider = response.Content.ReadAsMultipartAsync().Result;

                    foreach (var content in streamProvider.Contents)
                    {
                        string result = content.ReadAsStringAsync().Result;

                        _toMq.WriteTo(System.Text.Encoding.Default.GetBytes(result), App<Settings>.Instance.EnrichOutbound(_toMq.Tags, result));
                        ReportConsole($"{payload.Length} bytes read from [{_fromMq.ReadFromQueueName}] - Transformed - {result.Length} bytes written to [{_toMq.WriteToExchangeName}]");
                    }
                }

                // if success return success
                return AknowledgeStatus.Success;
            });
        }

        public Program()
        {
            // The LifeSpan value is copied from settings when the object is constructed.
            LifeSpan = App<Settings>.Instance.LifeSpan;
            _client = new HttpClient();
        }

        public static T GetNodeValue<T>(XElement element)
        {
            // A null element yields default(T), for example 0 for int. Otherwise the text is
            // converted, so "42" becomes 42. Text that cannot be converted throws.
            return element == null ? default(T) : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(element.Value);
        }


        protected override void Stop()
        {
            // The writer is disposed before the reader.
            _toMq.Dispose();
            _fromMq.Dispose();
        }

        private MqReader _fromMq;
        private MqWriter _toMq;
        private readonly HttpClient _client;
    }

    /// <summary>
    /// These values build the request URL: the host is its base, and the map and transformation
    /// names go into its query string.
    /// </summary>
    public class Settings : AuthSettings
    {
        public string TransformationServiceHost { get; set; }

        public string MapName { get; set; }

        public string TransformationName { get; set; }
    }
}
