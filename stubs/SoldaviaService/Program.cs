// Small working replacement for the Soldavia web service: pairing codes with an expiry, the call the
// website makes when a signed-in user enters a code, the device token lookup, and inventory
// uploads, which it summarises on standard output. State lives in memory for the process.
//   dotnet run --project stubs/SoldaviaService -- --urls http://127.0.0.1:5080 [--PairingTtlSeconds 600]
using System.Security.Cryptography;
using System.Text.Json;
using Soldavia.Service;

SoldaviaServiceApp.Build(args, Console.Out).Run();

namespace Soldavia.Service
{
    public static class SoldaviaServiceApp
    {
        public static WebApplication Build(string[] args, TextWriter output)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var service = new PairingService(TimeSpan.FromSeconds(builder.Configuration.GetValue("PairingTtlSeconds", 600)));

            app.MapPost("/api/plugin/pairing-codes", (PairingCodeRequest request) =>
                string.IsNullOrWhiteSpace(request.DeviceId)
                    ? Error(400, "INVALID_REQUEST", "deviceId is required.")
                    : Results.Json(service.Issue(request.DeviceId), statusCode: 201));

            app.MapGet("/api/plugin/pairing-codes/{pairingId}", (string pairingId) => service.Status(pairingId));

            // The website's call once a signed-in user enters a code; sign-in itself is not rebuilt.
            app.MapPost("/api/pairing-codes/complete", (PairingCompletion request) => service.Complete(request));

            app.MapGet("/api/plugin/auth/me", (HttpRequest request) =>
                service.FindDevice(request) is { } device
                    ? Results.Json(new { pluginSessionId = device.SessionId, pluginDeviceId = device.DeviceId, userId = device.UserId })
                    : Error(401, "UNAUTHORIZED", "A valid device token is required."));

            app.MapPost("/api/plugin/inventory-snapshots", async (HttpRequest request) =>
            {
                if (service.FindDevice(request) is not { } device)
                {
                    return Error(401, "UNAUTHORIZED", "A valid device token is required.");
                }

                try
                {
                    using var snapshot = await JsonDocument.ParseAsync(request.Body);
                    var items = snapshot.RootElement.GetProperty("items");
                    var locations = items.EnumerateArray().Sum(item => item.GetProperty("locations").GetArrayLength());
                    output.WriteLine(
                        $"[upload] device={device.DeviceId} user={device.UserId}: {items.GetArrayLength()} items, " +
                        $"{snapshot.RootElement.GetProperty("retainers").GetArrayLength()} retainers, {locations} locations");
                    return Results.Json(new { accepted = true }, statusCode: 202);
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    return Error(400, "INVALID_SNAPSHOT", $"The inventory snapshot could not be read: {ex.Message}");
                }
            });

            return app;
        }

        internal static IResult Error(int status, string code, string message)
            => Results.Json(new { code, message }, statusCode: status);
    }

    public sealed record PairingCodeRequest(string? DeviceId);

    public sealed record PairingCompletion(string? PairingCode, string? UserId);

    internal sealed record Device(string DeviceId, string SessionId, string UserId);

    internal sealed class Pairing
    {
        public required string Id { get; init; }

        public required string Code { get; init; }

        public required string DeviceId { get; init; }

        public required DateTimeOffset ExpiresAt { get; init; }

        public DateTimeOffset? CompletedAt { get; set; }

        public string? UserId { get; set; }

        public string? SessionId { get; set; }

        public string? Token { get; set; }

        public bool TokenClaimed { get; set; }

        public bool Superseded { get; set; }
    }

    /// <summary>
    /// A new code for a device supersedes its older pending ones: their status answers conflict.
    /// The device token is handed over by the first paired status only.
    /// </summary>
    internal sealed class PairingService(TimeSpan ttl)
    {
        private readonly object gate = new();
        private readonly Dictionary<string, Pairing> pairings = new();
        private readonly Dictionary<string, Device> devices = new();

        public object Issue(string deviceId)
        {
            lock (gate)
            {
                foreach (var older in pairings.Values.Where(p => p.DeviceId == deviceId && p.CompletedAt is null))
                {
                    older.Superseded = true;
                }

                var pairing = new Pairing
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
                    DeviceId = deviceId,
                    ExpiresAt = DateTimeOffset.UtcNow + ttl,
                };
                pairings[pairing.Id] = pairing;
                return new { pairingId = pairing.Id, pairingCode = pairing.Code, expiresAt = pairing.ExpiresAt.ToString("O") };
            }
        }

        public IResult Status(string pairingId)
        {
            lock (gate)
            {
                if (!pairings.TryGetValue(pairingId, out var pairing))
                {
                    return SoldaviaServiceApp.Error(404, "PAIRING_CODE_NOT_FOUND", "No pairing has this id.");
                }

                if (pairing.Superseded)
                {
                    return SoldaviaServiceApp.Error(409, "PAIRING_CODE_CONFLICT", "A newer pairing code was requested for this device.");
                }

                if (pairing.CompletedAt is null)
                {
                    return pairing.ExpiresAt <= DateTimeOffset.UtcNow
                        ? SoldaviaServiceApp.Error(410, "PAIRING_CODE_EXPIRED", "The pairing code has expired.")
                        : Results.Json(new { paired = false, expiresAt = pairing.ExpiresAt.ToString("O") });
                }

                var token = pairing.TokenClaimed ? null : pairing.Token;
                pairing.TokenClaimed = true;
                return Results.Json(new
                {
                    paired = true,
                    expiresAt = pairing.ExpiresAt.ToString("O"),
                    completedAt = pairing.CompletedAt?.ToString("O"),
                    completedByUserId = pairing.UserId,
                    pluginSessionId = pairing.SessionId,
                    deviceToken = token,
                });
            }
        }

        public IResult Complete(PairingCompletion request)
        {
            if (string.IsNullOrWhiteSpace(request.PairingCode) || string.IsNullOrWhiteSpace(request.UserId))
            {
                return SoldaviaServiceApp.Error(400, "INVALID_REQUEST", "pairingCode and userId are required.");
            }

            lock (gate)
            {
                var pairing = pairings.Values.FirstOrDefault(p => string.Equals(p.Code, request.PairingCode.Trim(), StringComparison.OrdinalIgnoreCase));
                if (pairing is null)
                {
                    return SoldaviaServiceApp.Error(404, "PAIRING_CODE_NOT_FOUND", "No pairing has this code.");
                }

                if (pairing.CompletedAt is not null || pairing.Superseded)
                {
                    return SoldaviaServiceApp.Error(409, "PAIRING_CODE_CONFLICT", "The pairing code has already been used or replaced.");
                }

                if (pairing.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    return SoldaviaServiceApp.Error(410, "PAIRING_CODE_EXPIRED", "The pairing code has expired.");
                }

                pairing.CompletedAt = DateTimeOffset.UtcNow;
                pairing.UserId = request.UserId;
                pairing.SessionId = Guid.NewGuid().ToString("N");
                pairing.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                devices[pairing.Token] = new Device(pairing.DeviceId, pairing.SessionId, request.UserId);
                return Results.Json(new { paired = true, pluginSessionId = pairing.SessionId });
            }
        }

        public Device? FindDevice(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            lock (gate)
            {
                return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
                       devices.TryGetValue(header["Bearer ".Length..], out var device)
                    ? device
                    : null;
            }
        }
    }
}
