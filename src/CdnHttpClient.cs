/*
 * Holds the HttpClient used for static content, and Configure sets its base address to the static
 * content root, whose trailing slash lets relative request paths resolve beneath it.
 */
using System;
using Microsoft.Extensions.Logging;
using TeamRobot;

namespace garmetra
{
    public class CdnHttpClient
    {
        private const string STATIC_URL = "https://static.gearadvisor.example/wowsite/client/";
        public System.Net.Http.HttpClient Client { get; }

        public CdnHttpClient(System.Net.Http.HttpClient client)
        {
            Client = client;
        }

        public static void Configure(System.Net.Http.HttpClient client)
        {
            client.BaseAddress = new Uri(STATIC_URL);
        }
    }
}
