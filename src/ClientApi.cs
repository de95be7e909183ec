/*
 * Adds a request extension that sets Basic authorization from the certificate id and public key,
 * joined by a colon and Base64-encoded as UTF-8.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Foundry.IntegrationGateway.Common.ClientApi;

public static class HttpRequestMessageExtensions
{
    public static void CreateAuthenticationHeader(this HttpRequestMessage request, string certificateId, string publicKey)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{certificateId}:{publicKey}")));
    }
}
