/*
 * Holds the HttpClient for the main web site, and Configure sets its base address to the site root
 * and requests gzip-compressed responses on every request.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using TeamRobot;

namespace garmetra
{
    public class GarmetraHttpClient
    {
        public System.Net.Http.HttpClient Client { get; }

        public GarmetraHttpClient(System.Net.Http.HttpClient client)
        {
            Client = client;
        }

        public static void Configure(System.Net.Http.HttpClient client)
        {
            client.BaseAddress = new Uri("https://www.gearadvisor.example/");
            client.DefaultRequestHeaders.Add("Accept-Encoding", "gzip");
        }
    }
}
