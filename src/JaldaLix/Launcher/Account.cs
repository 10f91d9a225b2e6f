using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JaldaLix.Launcher;

/// <summary>
/// The player's account on the server: one name and one password for the game
/// and for this launcher. The password can be remembered on this PC, protected
/// for the Windows user; the game receives a session from a fresh login.
/// </summary>
public sealed class Account
{
    // Tied to this Windows account: the remembered password can only be
    // opened again on this PC, by the same person.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrinoNo launcher account");

    /// <summary>
    /// The updater's HttpClient is shared with every other request, so the Authorization header set
    /// here applies to all later calls.
    /// </summary>
    private readonly Updater _updater;
    private readonly string _file;
    private string? _password;

    public Account(Updater updater)
    {
        _updater = updater;
        _file = Path.Combine(updater.BaseDirectory, "account.json");
    }

    public string? Name { get; private set; }
    public bool LoggedIn => Name != null;

    /// <summary>The name and password this PC remembered, if it did.</summary>
    public (string Name, string Password)? Remembered()
    {
        // Any failure here means "nothing remembered" rather than an error. Under another Windows
        // user, Unprotect throws a CryptographicException and the method returns null.
        try
        {
            var saved = Json.ReadFile<Saved>(_file);
            // An empty name or password in the file counts as nothing remembered.
            if (saved is null || saved.Name.Length == 0 || saved.Password.Length == 0) return null;
            // The Entropy bytes must match the ones used in Remember, or saved passwords can no
            // longer be opened.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(saved.Password), Entropy,
                DataProtectionScope.CurrentUser);
            return (saved.Name, Encoding.UTF8.GetString(bytes));
        }
        catch (Exception e) when (e is CryptographicException or FormatException or IOException
            or SerializationException) { return null; }
    }

    /// <summary>Log in. Null on success; otherwise the reason in plain words.</summary>
    public Task<string?> LoginAsync(string name, string password, bool remember, CancellationToken token) =>
        Call("api/auth/login", $"{{\"username\":\"{Json.Escape(name)}\",\"password\":\"{Json.Escape(password)}\"}}",
            name, password, remember, token);

    public Task<string?> RegisterAsync(string name, string password, int faction, bool remember, CancellationToken token) =>
        Call("api/auth/register",
            $"{{\"username\":\"{Json.Escape(name)}\",\"password\":\"{Json.Escape(password)}\",\"faction\":{faction}}}",
            name, password, remember, token);

    /// <summary>
    /// A fresh session for the game: this logs in with the kept password
    /// again; if the server no longer accepts it, the account is signed out
    /// here too.
    /// </summary>
    public async Task<string?> SessionForGameAsync(CancellationToken token)
    {
        // Name and _password are set together in Call and cleared together in SignOut, so
        // _password is set whenever LoggedIn is true.
        if (!LoggedIn) return null;
        var (json, error) = await Post("api/auth/login",
            $"{{\"username\":\"{Json.Escape(Name!)}\",\"password\":\"{Json.Escape(_password!)}\"}}", token);
        // A refused re-login signs out here but keeps the remembered file (forget: false).
        if (json is null) { LastError = error; SignOut(forget: false); return null; }
        UseSession(json);
        return json;
    }

    /// <summary>Why the last login or registration was refused, in plain words.</summary>
    public string? LastError { get; private set; }

    public void SignOut(bool forget)
    {
        Name = null;
        _password = null;
        // Clearing the header stops later requests on the shared client from carrying the old
        // session.
        _updater.Http.DefaultRequestHeaders.Authorization = null;
        if (forget) Forget();
    }

    private async Task<string?> Call(string path, string body, string name, string password, bool remember,
        CancellationToken token)
    {
        var (json, error) = await Post(path, body, token);
        // On refusal, Name, the kept password and the remembered file stay as they were.
        if (json is null) return error;
        UseSession(json);
        Name = name;
        _password = password;
        LastError = null;
        // Logging in without "remember" deletes any earlier remembered file, whichever name it
        // held.
        if (remember) Remember(name, password); else Forget();
        return null;
    }

    private void Remember(string name, string password)
    {
        try
        {
            // The password is stored only in its protected form. Base64 lets those bytes sit in a
            // JSON string.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser);
            // If saving fails, the password is simply not remembered and the login still succeeds.
            Json.WriteFile(_file, new Saved { Name = name, Password = Convert.ToBase64String(bytes) });
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException) { }
    }

    private void Forget()
    {
        try
        {
            if (File.Exists(_file)) File.Delete(_file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void UseSession(string json)
    {
        // Post has already rejected bodies without a user id and token.
        var session = Parse<Session>(json);
        // The header reads "Bearer {UserId}.{SessionToken}". For example, user 42 with token "abc"
        // gives "Bearer 42.abc".
        if (session is not null)
            _updater.Http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", $"{session.UserId}.{session.SessionToken}");
    }

    /// <summary>The account's Discord status on the server; null when it cannot be read.</summary>
    public async Task<DiscordStatus?> DiscordStatusAsync(CancellationToken token)
    {
        try
        {
            using var response = await _updater.Http.GetAsync("api/discord/status", token);
            return response.IsSuccessStatusCode ? Parse<DiscordStatus>(await response.Content.ReadAsStringAsync()) : null;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>The address where the player links a Discord account; null when the server refuses.</summary>
    public async Task<string?> DiscordLinkUrlAsync(CancellationToken token)
    {
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await _updater.Http.PostAsync("api/discord/link", content, token);
            return response.IsSuccessStatusCode ? Parse<LinkStart>(await response.Content.ReadAsStringAsync())?.Url : null;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>The signed-in pilot's line on the server. Null when unreachable or signed out.</summary>
    public Task<PilotProfile?> PilotAsync(CancellationToken token) =>
        Get<PilotProfile>("api/pilot", token);

    public Task<Ranking?> RankingAsync(string by, int company, CancellationToken token) =>
        Get<Ranking>($"api/rankings?by={Uri.EscapeDataString(by)}&company={company}", token);

    /// <summary>Null on success; otherwise the reason in plain words.</summary>
    public Task<string?> RenameAsync(string name, CancellationToken token) =>
        Send(HttpMethod.Post, "api/pilot/name",
            new StringContent($"{{\"name\":\"{Json.Escape(name)}\"}}", Encoding.UTF8, "application/json"), token);

    /// <summary>Content is the PNG bytes themselves, not a form.</summary>
    public Task<string?> UploadAvatarAsync(byte[] png, CancellationToken token)
    {
        var content = new ByteArrayContent(png);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return Send(HttpMethod.Post, "api/pilot/avatar", content, token);
    }

    public Task<string?> RemoveAvatarAsync(CancellationToken token) =>
        Send(HttpMethod.Delete, "api/pilot/avatar", null, token);

    public async Task<byte[]?> AvatarAsync(int pilotId, CancellationToken token)
    {
        try
        {
            // A TaskCanceledException with the token not cancelled is the client's timeout and
            // gives null. A real cancellation propagates.
            using var response = await _updater.Http.GetAsync($"api/pilot/{pilotId}/avatar", token);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// A request whose only answer that matters is a refusal: the server
    /// returns {"error": ...} when it refuses.
    /// Null on success; otherwise the reason in plain words.
    /// </summary>
    private async Task<string?> Send(HttpMethod method, string path, HttpContent? content, CancellationToken token)
    {
        try
        {
            // Disposing the request also disposes its content, so content passed in must not be
            // reused.
            using var request = new HttpRequestMessage(method, path) { Content = content };
            using var response = await _updater.Http.SendAsync(request, token);
            if (response.IsSuccessStatusCode) return null;
            var message = Parse<Error>(await response.Content.ReadAsStringAsync())?.Message;
            // The server's own message wins. Without one, 429 and 413 get translated sentences,
            // and other codes give their number, e.g. "The server answered 500."
            return !string.IsNullOrEmpty(message)
                ? message
                : response.StatusCode == (HttpStatusCode)429 ? Lang.T("Too many attempts, try again in a minute.")
                  : response.StatusCode == HttpStatusCode.RequestEntityTooLarge ? Lang.T("The picture is too big.")
                  : $"The server answered {(int)response.StatusCode}.";
        }
        catch (HttpRequestException) { return Lang.T("The server is not reachable right now."); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return Lang.T("The server did not answer in time."); }
    }

    public Task<EventList?> EventsAsync(CancellationToken token) =>
        Get<EventList>("api/events", token);

    /// <summary>Whether this PC remembers this particular account's password.</summary>
    public bool IsRemembered => Remembered()?.Name == Name && Name is not null;

    /// <summary>Stop remembering the password on this PC.</summary>
    public void ForgetOnThisPc() => Forget();

    /// <summary>
    /// Change the password after checking the current one. The new one is
    /// remembered too, when it was before. Null on success.
    /// </summary>
    public async Task<string?> ChangePasswordAsync(string current, string password, CancellationToken token)
    {
        if (!LoggedIn) return Lang.T("You are not logged in.");
        // This is read before the change, and decides whether the new password is saved. If it was
        // not remembered, the file is left alone.
        var remembered = IsRemembered;
        var (json, error) = await Post("api/auth/password",
            $"{{\"current\":\"{Json.Escape(current)}\",\"password\":\"{Json.Escape(password)}\"}}", token);
        if (json is null) return error;
        // Post requires a session body here too, so a password change also hands back a fresh
        // session.
        UseSession(json);
        // Later SessionForGameAsync calls log in with the new password.
        _password = password;
        if (remembered) Remember(Name!, password);
        return null;
    }

    private async Task<T?> Get<T>(string path, CancellationToken token) where T : class
    {
        try
        {
            using var response = await _updater.Http.GetAsync(path, token);
            return response.IsSuccessStatusCode ? Parse<T>(await response.Content.ReadAsStringAsync()) : null;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    private async Task<(string? Json, string? Error)> Post(string path, string body, CancellationToken token)
    {
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _updater.Http.PostAsync(path, content, token);
            var json = await response.Content.ReadAsStringAsync();
            // Only 200 counts as success. Another 2xx such as 201 falls through and gives "The
            // server answered 201." when it has no error body.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var session = Parse<Session>(json);
                // A 200 with user id 0 or an empty token is treated as an unexpected answer.
                return session is not null && session.UserId > 0 && session.SessionToken.Length > 0
                    ? (json, null) : (null, Lang.T("The server sent an unexpected answer."));
            }
            // {"error": ...} in plain words; rate limiting is the status code
            var message = Parse<Error>(json)?.Message;
            if (string.IsNullOrEmpty(message))
                message = response.StatusCode == (HttpStatusCode)429 ? Lang.T("Too many attempts, try again in a minute.")
                          : $"The server answered {(int)response.StatusCode}.";
            return (null, message);
        }
        catch (HttpRequestException) { return (null, Lang.T("The server is not reachable right now.")); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { return (null, Lang.T("The server did not answer in time.")); }
    }

    /// <summary>
    /// Malformed JSON gives null instead of a SerializationException, so callers treat it like a
    /// missing answer.
    /// </summary>
    private static T? Parse<T>(string json) where T : class
    {
        try { using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)); return Json.Read<T>(stream); }
        catch (SerializationException) { return null; }
    }

    [DataContract]
    private sealed class Saved
    {
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "password")] public string Password = "";
    }

    [DataContract]
    private sealed class Session
    {
        [DataMember(Name = "userId")] public int UserId;
        [DataMember(Name = "sessionToken")] public string SessionToken = "";
    }

    [DataContract]
    private sealed class Error
    {
        [DataMember(Name = "error")] public string Message = "";
    }

    [DataContract]
    private sealed class LinkStart
    {
        [DataMember(Name = "url")] public string Url = "";
    }
}
