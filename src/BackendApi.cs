/*
 * Reads the backend base address once, from a text file beside the executable or else a fixed
 * fallback, and shares one HttpClient bound to it. BaseAddress is declared before Client, so
 * static initialization sets it first and CreateClient receives it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace Jalnetia.Network.LegendPlatform;

public static class BackendApi
{
    public static Uri BaseAddress { get; } = ReadBackendAddress();

    public static HttpClient Client { get; } = CreateClient(BaseAddress);

    private static Uri ReadBackendAddress()
    {
        string addressFile = Path.Combine(AppContext.BaseDirectory, "backend-url.txt");
        if (File.Exists(addressFile))
        {
            string value = File.ReadAllText(addressFile).Trim();
            if (!string.IsNullOrWhiteSpace(value) && Uri.TryCreate(value, UriKind.Absolute, out Uri? configuredAddress))
            {
                // Forcing exactly one trailing slash makes relative requests append: with base
                // path /api/, the request items resolves to /api/items, while without the slash
                // items would replace api.
                return new Uri(configuredAddress.ToString().TrimEnd('/') + "/");
            }
        }

        return new Uri("http://203.0.113.10:5188/");
    }

    private static HttpClient CreateClient(Uri address)
    {
        SocketsHttpHandler handler = new()
        {
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        HttpClient client = new(handler)
        {
            BaseAddress = address,
            Timeout = TimeSpan.FromSeconds(10)
        };
        return client;
    }
}
