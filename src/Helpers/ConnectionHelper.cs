/*
 * Routes REST calls to a primary base URL and falls back to a secondary URL when the primary fails
 * and the caller allows switching. InitClients must run before any request, because it builds the
 * four RestSharp clients: base and secondary, each with and without JWT auth. DoRequest picks a
 * client by the current connection state, and a base failure moves the state to the backup. A
 * one-shot timer then re-pings the base URL after the configured delay. All timer changes go
 * through a static lock that every instance shares.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Timers;
using Box.Applications.Synk.Interfaces.Helpers;
using Box.Applications.Synk.Interfaces.WorkerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RestSharp;
using RestSharp.Authenticators;
using Timer = System.Timers.Timer;

namespace Box.Applications.Synk.Helpers;

public class ConnectionHelper : IConnectionHelper
{
    private readonly string _baseUrl;

    private readonly string _secondaryUrl;

    /// <summary>
    /// Yields an empty string while neither URL is reachable (NotConnected).
    /// </summary>
    public string ActiveUrl =>
        _connectionState switch
        {
            ConnectionState.BaseUrlConnected => _baseUrl,
            ConnectionState.SecondaryUrlConnected => _secondaryUrl,
            _ => ""
        };

    /// <summary>
    /// Starts as BaseUrlConnected and is changed only by the two TrySwitch methods, so DoRequest
    /// reads the base path until a failure is allowed to switch.
    /// </summary>
    private ConnectionState _connectionState;

    /// <summary>
    /// Non-null only while a return to the base URL is scheduled, and TrySwitchToBackupUrl uses
    /// that as its "already switched" marker.
    /// </summary>
    private Timer? _checkUrlTimer;

    /// <summary>
    /// Delay in seconds before a retry of the base URL, from BoxApi:SecondaryDuration.
    /// </summary>
    private readonly int _checkUrlTimerSeconds;

    private readonly ILogger<Worker> _logger;

    private const string PingRoute = "/Ping";

    /// <summary>
    /// When supplied, the same handler instance is given to all four clients.
    /// </summary>
    private readonly HttpMessageHandler? _msgHandler;

    /// <summary>
    /// Assigned only in InitClients, so calls made before it run on null clients.
    /// </summary>
    private IRestClient _baseNoauthClient = null!;

    private IRestClient _baseAuthClient = null!;

    private IRestClient _backupNoauthClient = null!;

    private IRestClient _backupAuthClient = null!;

    private string _programVersion;

    /// <summary>
    /// Reads both URLs and the retry delay from the BoxApi configuration section.
    /// </summary>
    public ConnectionHelper(IConfiguration config, ILogger<Worker> logger,
        IRuntimeSettings settings, HttpMessageHandler? msgHandler = null)
    {
        _logger = logger;
        _msgHandler = msgHandler;
        _programVersion = settings.Version;
        _baseUrl = config.GetSection("BoxApi").GetValue<string>("BaseUrl");
        _secondaryUrl = config.GetSection("BoxApi").GetValue<string>("SecondaryUrl");
        _connectionState = ConnectionState.BaseUrlConnected;
        _checkUrlTimer = null;
        // Falls back to 300 seconds when the key is absent.
        _checkUrlTimerSeconds = config.GetSection("BoxApi").GetValue("SecondaryDuration", 300);
    }

    /// <summary>
    /// Builds the clients for both URLs, and the token is baked into the two authenticated ones, so
    /// a new token needs another call to this method.
    /// </summary>
    public void InitClients(string token)
    {
        _baseNoauthClient = new RestClient(_baseUrl,
            options =>
            {
                // HTTP failures come back in the response rather than as exceptions, and
                // deserialization failures mark the response as failed without throwing, so
                // DoRequest judges success itself.
                options.ThrowOnAnyError = false;
                options.FailOnDeserializationError = true;
                options.ThrowOnDeserializationError = false;
                options.UserAgent = GetVersionHeaderValue(_programVersion);
                if (_msgHandler != null)
                {
                    options.ConfigureMessageHandler = _ => _msgHandler;
                }
            });
        _backupNoauthClient = new RestClient(_secondaryUrl,
            options =>
            {
                options.ThrowOnAnyError = false;
                options.FailOnDeserializationError = true;
                options.ThrowOnDeserializationError = false;
                options.UserAgent = GetVersionHeaderValue(_programVersion);
                if (_msgHandler != null)
                {
                    options.ConfigureMessageHandler = _ => _msgHandler;
                }
            });
        _baseAuthClient = new RestClient(_baseUrl,
            options =>
            {
                options.ThrowOnAnyError = false;
                options.FailOnDeserializationError = true;
                options.ThrowOnDeserializationError = false;
                options.UserAgent = GetVersionHeaderValue(_programVersion);
                // Every request from this client carries the token given to InitClients, not the
                // token passed to DoRequest.
                options.Authenticator = new JwtAuthenticator(token);
                if (_msgHandler != null)
                {
                    options.ConfigureMessageHandler = _ => _msgHandler;
                }
            });
        _backupAuthClient = new RestClient(_secondaryUrl,
            options =>
            {
                options.ThrowOnAnyError = false;
                options.FailOnDeserializationError = true;
                options.ThrowOnDeserializationError = false;
                options.UserAgent = GetVersionHeaderValue(_programVersion);
                options.Authenticator = new JwtAuthenticator(token);
                if (_msgHandler != null)
                {
                    options.ConfigureMessageHandler = _ => _msgHandler;
                }
            });
    }

    /// <summary>
    /// Runs restCall on the client for the current state and blocks on its result, so a 404 or any
    /// non-success status is turned into an exception. With allowUrlSwitch false, a base-URL
    /// failure propagates to the caller. With it true, the call is retried once against the
    /// secondary URL. If that also fails, the caller gets an OfflineException.
    /// </summary>
    public RestResponse<T> DoRequest<T>(Func<IRestClient, Task<RestResponse<T>>> restCall, string? token = null,
        string? otp = null, bool allowUrlSwitch = false)
    {
        // In SecondaryUrlConnected or NotConnected state the base URL is skipped entirely and the
        // backup block below runs.
        if (_connectionState == ConnectionState.BaseUrlConnected)
        {
            try
            {
                // Only whether token is null matters here; it chooses between the unauthenticated
                // and the authenticated client.
                var baseClient = token == null ? _baseNoauthClient : _baseAuthClient;
                if (otp != null)
                {
                    // The Otp header is a default parameter of a shared client, so the old value
                    // is removed first and the new one then stays on that client for later calls
                    // too.
                    baseClient.DefaultParameters.RemoveParameter("Otp", ParameterType.HttpHeader);
                    baseClient.AddDefaultHeader("Otp", otp);
                }

                var resultTask = restCall.Invoke(baseClient);
                // Blocks the calling thread until the async call completes.
                var result = resultTask.Result;
                if (result.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new Exception("Konnte die angegebene Netzwerkressource nicht finden!");
                }

                if (!result.IsSuccessStatusCode)
                {
                    throw new Exception(
                        $"HTTP-Fehler! (Status {(int) result.StatusCode}: {result.StatusDescription})");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only a failure that may switch URLs falls through to the backup attempt below.
                if (allowUrlSwitch)
                {
                    LogBaseUrlFailed(ex);
                }
                else
                {
                    throw;
                }
            }
        }

        try
        {
            // Pings the secondary URL and arms the retry timer only if no timer is running, so
            // repeated failures do not reset the retry countdown.
            TrySwitchToBackupUrl();
            // Even when the ping left the state NotConnected, the request is still tried once
            // against the secondary URL.
            var backupClient = token == null ? _backupNoauthClient : _backupAuthClient;
            if (otp != null)
            {
                backupClient.DefaultParameters.RemoveParameter("Otp", ParameterType.HttpHeader);
                backupClient.AddDefaultHeader("Otp", otp);
            }

            var resultTask = restCall.Invoke(backupClient);
            var result = resultTask.Result;
            if (result.StatusCode == HttpStatusCode.NotFound)
            {
                throw new Exception("Konnte die angegebene Netzwerkressource nicht finden!");
            }

            if (!result.IsSuccessStatusCode)
            {
                throw new Exception("HTTP-Fehler!");
            }

            return result;
        }
        catch (Exception ex)
        {
            LogBackupUrlFailed(ex);
        }

        // Reached only after the backup attempt threw, whose exception has already been logged at
        // debug level.
        throw new OfflineException();
    }

    private void LogBaseUrlFailed(Exception ex)
    {
        _logger.LogWarning("Konnte {_baseUrl} nicht finden! Versuche {_secondaryUrl}.", _baseUrl, _secondaryUrl);
        _logger.LogDebug("Exception: {exMessage}", ex.Message);
    }

    private void LogBackupUrlFailed(Exception ex)
    {
        _logger.LogError("Konnte {_secondaryUrl} nicht finden - Client ist offline!", _secondaryUrl);
        _logger.LogDebug("Exception: {exMessage}", ex.Message);
    }

    /// <summary>
    /// Static, so the timer checks of all ConnectionHelper instances serialize on this one object.
    /// </summary>
    private static readonly object _lockObject = new();

    /// <summary>
    /// Timer callback: the timer is torn down first so it fires only once per scheduling. A live
    /// base URL restores BaseUrlConnected; otherwise TrySwitchToBackupUrl re-pings the backup and
    /// schedules a new timer.
    /// </summary>
    private async void TrySwitchToBaseUrl(object sender, ElapsedEventArgs args)
    {
        lock (_lockObject)
        {
            _checkUrlTimer?.Stop();
            _checkUrlTimer?.Dispose();
            _checkUrlTimer = null;
        }

        // The ping runs outside the lock, so DoRequest calls in the meantime find no timer and may
        // themselves re-check the backup and schedule one.
        if (await IsUrlAlive(_baseNoauthClient, PingRoute))
        {
            _logger.LogInformation("{_baseUrl} ist wieder erreichbar.", _baseUrl);
            _connectionState = ConnectionState.BaseUrlConnected;
            return;
        }

        TrySwitchToBackupUrl();
    }

    /// <summary>
    /// The state written here is SecondaryUrlConnected when the backup answers its ping, else
    /// NotConnected, and either way a timer is armed to retry the base URL.
    /// </summary>
    private void TrySwitchToBackupUrl()
    {
        lock (_lockObject)
        {
            if (_checkUrlTimer == null)
            {
                // Blocks on the ping while holding the lock.
                _connectionState = (IsUrlAlive(_backupNoauthClient, PingRoute).Result
                    ? ConnectionState.SecondaryUrlConnected
                    : ConnectionState.NotConnected);
                // Interval is in milliseconds, so the default 300 seconds gives 300000 ms.
                _checkUrlTimer = new Timer
                {
                    Interval = _checkUrlTimerSeconds * 1000
                };
                _checkUrlTimer.Elapsed += TrySwitchToBaseUrl;
                _checkUrlTimer.Start();
            }
        }
    }

    /// <summary>
    /// A URL counts as alive only if GET on the route returns a success status; any exception
    /// counts as not alive.
    /// </summary>
    private async Task<bool> IsUrlAlive(IRestClient client, string route)
    {
        var request = new RestRequest(route);
        try
        {
            var response = await client.GetAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            //ignored
        }

        return false;
    }

    /// <summary>
    /// Builds the User-Agent string from the version plus OS, platform, architecture and framework;
    /// an empty or null version is replaced by the fixed fallback.
    /// </summary>
    private static string GetVersionHeaderValue(string version)
    {
        if (string.IsNullOrEmpty(version))
        {
            version = "0.0.9";
        }

        // The runtime identifier is split on dashes, so "win-x64" yields platform "win" and
        // architecture "x64".
        var platform = RuntimeInformation.RuntimeIdentifier.Split("-")[0];
        var arch = RuntimeInformation.RuntimeIdentifier.Split("-")[1];
        return $"SynkClient/{version} " +
               $"({RuntimeInformation.OSDescription}; {platform}; {arch}; " +
               $"rv:{version}) {RuntimeInformation.FrameworkDescription.Replace(" ", "/")}";
    }

    /// <summary>
    /// Drives both ActiveUrl and the client choice in DoRequest.
    /// </summary>
    private enum ConnectionState
    {
        BaseUrlConnected,
        SecondaryUrlConnected,
        NotConnected
    }
}
