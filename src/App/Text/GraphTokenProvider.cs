/*
 * Supplies bearer tokens to the Graph client by holding application credentials and, on each token
 * request, building a confidential client application for the tenant and acquiring a
 * client-credentials token for one scope. Nothing is cached here, so every request builds a new
 * application.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Kiota.Abstractions.Authentication;

namespace App.Text
{
    //For more information see https://learn.microsoft.com/en-us/graph/sdks/authentication?tabs=csharp

    class GraphTokenProvider : Microsoft.Kiota.Abstractions.Authentication.IAccessTokenProvider
    {
        private string clientId;
        private string clientSecret;
        private string tenantId;

        public GraphTokenProvider(string clientId,string clientSecret,string tenantId)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.tenantId = tenantId;
        }

        /// <summary>
        /// The uri and context arguments are not read. The token is obtained by waiting on
        /// ExecuteAsync and then wrapped in an already-completed task.
        /// </summary>
        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            var confidentialClientApplication = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder
            .Create(clientId)
            .WithClientSecret(clientSecret)
            .WithAuthority(new Uri(StringVault.DecodeTextAt584x68() + tenantId), true)
            .Build();

            string[] scopes = new string[] { StringVault.DecodeTextAt904x72() };
            Microsoft.Identity.Client.AuthenticationResult authenticationResult =
                confidentialClientApplication.AcquireTokenForClient(scopes).ExecuteAsync().Result;

            return Task.FromResult(authenticationResult.AccessToken);
        }

        public AllowedHostsValidator AllowedHostsValidator { get; }
    }
}
