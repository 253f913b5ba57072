/*
 * Sends one request to the base URL and resource given on the command line through each RestClient
 * logging extension and prints each result's numeric status. The cached call runs twice against
 * one shared CachingService.
 */
using System;
using System.Collections.Generic;
using Clients.General.Enums;
using Clients.General.Extensions;
using Clients.General.Settings;
using LazyCache;
using RestSharp;
using Serilog;

// Exits with code 1 unless exactly two arguments are given, the base URL and then the resource.
if (args.Length != 2)
{
    Console.WriteLine("Usage: dotnet run --project example -- <base URL> <resource>");
    return 1;
}

var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var client = new RestClient(args[0]);
var resource = args[1];

var typed = client.Execute<Dictionary<string, object>>(new RestRequest(resource), logger);
Console.WriteLine($"Execute<T>: {(int)typed.StatusCode}");

// Lite format on one line, unlike the default settings the first call uses.
var lite = new LoggingSettings { LoggingFormat = LoggingType.Lite, Lining = LiningType.OneLine };
var untyped = client.Execute(new RestRequest(resource), logger, lite);
Console.WriteLine($"Execute (Lite, OneLine): {(int)untyped.StatusCode}");

var safe = client.SafeExecute(new RestRequest(resource), logger);
Console.WriteLine($"SafeExecute: {(int)safe.StatusCode}");

var cache = new CachingService();
// Both passes use the same cache instance, so the second pass can be compared with the first.
for (var i = 1; i <= 2; i++)
{
    var cached = client.CachedExecute<Dictionary<string, object>>(new RestRequest(resource), logger, cache);
    Console.WriteLine($"CachedExecute<T> #{i}: {(int)cached.StatusCode}");
}

return 0;
