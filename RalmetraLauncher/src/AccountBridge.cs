/*
 * Keeps the launcher's list of signed-in accounts and the active one, answers UI requests, and
 * reports state back as JSON text through the post callback. StartAsync restores remembered
 * sessions from SessionStore, refreshes them in parallel and publishes once. After that,
 * HandleAsync dispatches each BridgeMessage by its Type and sends a ReplyMessage unless the case
 * returns early. Changes to the list are followed by SaveRemembered, directly or through Forget,
 * so stored sessions track the accounts flagged Remember. A "session" error, or a 401 during a
 * refresh, drops the account concerned.
 */
namespace Ralmetra.Launcher;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralmetra.Launcher.Core;

internal sealed class AccountBridge
{
    private readonly AccountClient client;
    private readonly Action<string> post;
    /// <summary>
    /// Sign-in order is kept, and Find compares usernames ignoring case; both places that add check
    /// Find first, so a username appears at most once.
    /// </summary>
    private readonly List<SignedInAccount> accounts = new();
    /// <summary>
    /// Forget and StartAsync fall back to the first account, so once StartAsync has run this is
    /// null only when the list is empty.
    /// </summary>
    private SignedInAccount? active;

    public AccountBridge(AccountClient client, Action<string> post)
    {
        this.client = client;
        this.post = post;
    }

    public SignedInAccount? Active => active;

    private void Send<T>(T message) => post(Json.ToText(message));
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private SignedInAccount? Find(string? username) =>
        username == null ? null : accounts.FirstOrDefault(account => Same(account.Username, username));

    /// <summary>
    /// Sends the whole state in one message: a summary per account, where Cash and Vip read 0 until
    /// Info is loaded, plus full details for the active account only.
    /// </summary>
    public void Publish(string? error = null)
    {
        Send(new AccountMessage
        {
            Enabled = true,
            SignedIn = accounts.Count > 0,
            Active = active?.Username,
            Accounts = accounts.Select(account => new AccountEntry
            {
                Username = account.Username,
                Cash = account.Info?.Cash ?? 0,
                Vip = account.Info?.Vip ?? 0,
                Playing = account.Playing
            }).ToList(),
            Account = active?.Info,
            Characters = active?.Characters,
            Rewards = active?.Rewards,
            Error = error
        });
    }

    /// <summary>
    /// Rewrites the stored list from scratch with only the Remember accounts, so forgetting or
    /// unflagging an account also drops its saved token.
    /// </summary>
    private void SaveRemembered() => SessionStore.Save(
        accounts.Where(account => account.Remember)
            .Select(account => new SessionStore.Saved { Username = account.Username, Token = account.Token }));

    /// <summary>
    /// Server status is requested alongside the refreshes. The refreshes run with publish false so
    /// the UI gets a single Publish after all of them finish. The list is copied with ToList
    /// because a failed refresh calls Forget, which removes from accounts while the tasks run.
    /// </summary>
    public async Task StartAsync()
    {
        // Saved entries whose username is already listed are skipped; restored accounts start with
        // Remember true.
        foreach (var saved in SessionStore.Load())
            if (Find(saved.Username) == null) accounts.Add(new SignedInAccount(saved.Username, saved.Token, true));
        var status = StatusAsync();
        try { await Task.WhenAll(accounts.ToList().Select(account => RefreshAsync(account, false))); }
        catch (Exception) { }
        active = accounts.FirstOrDefault();
        SaveRemembered();
        Publish();
        await status;
    }

    /// <summary>
    /// Info loads first. Characters and rewards then load in parallel, and each catches its own
    /// AccountException, so only a MeAsync failure reaches this catch. On a session or 401 error
    /// the account is forgotten and the plain Publish still runs; other errors are published with
    /// their message and skip the final Publish.
    /// </summary>
    public async Task RefreshAsync(SignedInAccount account, bool publish = true)
    {
        try
        {
            account.Info = await client.MeAsync(account.Token);
            await Task.WhenAll(RefreshCharacters(), RefreshRewards());
        }
        catch (AccountException exception)
        {
            if (exception.Code == "session" || exception.Status == 401)
                Forget(account);
            else if (publish)
            {
                Publish(exception.Message);
                return;
            }
        }
        if (publish) Publish();

        async Task RefreshCharacters()
        {
            // A failed load keeps the previous character list.
            try { account.Characters = await client.CharactersAsync(account.Token); }
            catch (AccountException) { }
        }

        async Task RefreshRewards()
        {
            try { account.Rewards = await WithIconsAsync(await client.RewardsAsync(account.Token)); }
            catch (AccountException) { account.Rewards = null; }
        }
    }

    private void Forget(SignedInAccount account)
    {
        accounts.Remove(account);
        // Removing the active account moves active to the first one left, or to null if none
        // remain.
        if (active == account) active = accounts.FirstOrDefault();
        SaveRemembered();
    }

    /// <summary>
    /// Every exception is caught here; an unreachable server is reported as offline with
    /// Unreachable set.
    /// </summary>
    public async Task StatusAsync()
    {
        try
        {
            var status = await client.StatusAsync();
            Send(new ServerMessage { Online = status.Online, Players = status.Players });
        }
        catch (Exception)
        {
            Send(new ServerMessage { Online = false, Unreachable = true });
        }
    }

    public void SetPlaying(SignedInAccount account, bool playing)
    {
        // Logout checks this flag, and Publish shows it in each account's entry.
        account.Playing = playing;
        Publish();
    }

    public async Task HandleAsync(BridgeMessage message)
    {
        // The reply echoes the request Id, or the Type when no Id was sent. Cases that return
        // early send no reply; the rest get Ok only when no AccountException was thrown.
        var reply = new ReplyMessage { Id = message.Id ?? message.Type };
        try
        {
            switch (message.Type)
            {
                case "auth:login":
                    {
                        var result = await client.LoginAsync(message.Username?.Trim() ?? "", message.Password ?? "");
                        // Lookup uses the server's username, so a login typed in a different case
                        // matches the existing entry.
                        var account = Find(result.Account.Username);
                        if (account == null)
                            accounts.Add(account = new SignedInAccount(result.Account.Username, result.Token, message.Remember));
                        else
                        {
                            // On a known account the new token is stored first, then the old
                            // session is ended; a failed logout of the old token is ignored.
                            var previous = account.Token;
                            account.Token = result.Token;
                            account.Remember = message.Remember;
                            try { await client.LogoutAsync(previous); } catch (AccountException) { }
                        }
                        account.Info = result.Account;
                        active = account;
                        SaveRemembered();
                        reply.Message = $"Bem-vindo, {account.Username}!";
                        await RefreshAsync(account);
                        break;
                    }
                case "auth:register":
                    reply.Message = (await client.RegisterAsync(message.Username?.Trim() ?? "", message.Password ?? "",
                        message.Email?.Trim() ?? "")).Message;
                    break;
                case "auth:forgot":
                    reply.Message = (await client.ForgotAsync(message.Login?.Trim() ?? "")).Message;
                    break;
                case "auth:resend":
                    reply.Message = (await client.ResendAsync(message.Username?.Trim() ?? "")).Message;
                    break;
                case "auth:logout":
                    {
                        // The bridge works on a named account (switcher) or the
                        // active one; each account logs out independently.
                        var account = Find(message.Username) ?? active;
                        // No account to log out, so no reply is sent.
                        if (account == null) return;
                        // The throw is turned into an error reply by the catch below.
                        if (account.Playing) throw new AccountException(
                            $"O jogo de {account.Username} está aberto. Feche o jogo antes de sair da conta.");
                        // The local entry is dropped even when the server logout fails.
                        try { await client.LogoutAsync(account.Token); } catch (AccountException) { }
                        Forget(account);
                        Publish();
                        reply.Message = $"{account.Username} saiu.";
                        break;
                    }
                case "account:switch":
                {
                    var account = Find(message.Username);
                    if (account == null) return;
                    active = account;
                    // Publish runs at once so the UI switches immediately, then RefreshAsync
                    // publishes again with fresh data; no reply is sent.
                    Publish();
                    await RefreshAsync(account);
                    return;
                }
                case "account:refresh":
                    if (active != null) await RefreshAsync(active);
                    await StatusAsync();
                    break;
                case "account:password":
                    // Require throws an AccountException when no account is active, which becomes
                    // an error reply.
                    reply.Message = (await client.ChangePasswordAsync(Require().Token, message.Current ?? "",
                        message.Password ?? "")).Message;
                    break;
                case "account:email":
                    reply.Message = (await client.ChangeEmailAsync(Require().Token, message.Password ?? "",
                        message.Email?.Trim() ?? "")).Message;
                    break;
                case "rewards:capsule":
                case "rewards:shenlong":
                    {
                        var account = Require();
                        var capsule = message.Type == "rewards:capsule";
                        var prize = capsule
                            ? await client.OpenCapsuleAsync(account.Token)
                            : await client.SummonShenlongAsync(account.Token);
                        // When the response carries no reward state, the current rewards are kept.
                        account.Rewards = prize.State == null ? account.Rewards : await WithIconsAsync(prize.State);
                        Send(new PrizeMessage
                        {
                            Source = capsule ? "capsule" : "shenlong",
                            Label = prize.Prize?.Label ?? "",
                            Cash = prize.Prize?.Cash ?? 0,
                            Item = prize.Prize?.Item ?? 0,
                            Icon = await client.IconDataAsync(prize.Prize?.Icon)
                        });
                        Publish();
                        // Not awaited: after 6000 ms the account is refreshed again if it is still
                        // listed.
                        RefreshLaterAsync(account);
                        return;
                    }
                default:
                    return;
            }
            reply.Ok = true;
        }
        catch (AccountException exception)
        {
            reply.Message = exception.Message;
            reply.Code = exception.Code;
            // A session error is applied to the active account: it is forgotten and the message
            // published.
            if (exception.Code == "session" && active != null)
            {
                Forget(active);
                Publish(exception.Message);
            }
        }
        Send(reply);
    }

    private SignedInAccount Require() => active ?? throw new AccountException("Entre numa conta primeiro.");

    /// <summary>
    /// Replaces each prize's Icon in place with the result of IconDataAsync, one request at a time
    /// across both lists, treating a missing list as empty, and returns the same object.
    /// </summary>
    private async Task<RewardStateInfo> WithIconsAsync(RewardStateInfo state)
    {
        foreach (var prize in (state.CapsulePrizes ?? new List<PrizeInfo>()).Concat(state.ShenlongPrizes ?? new List<PrizeInfo>()))
            prize.Icon = await client.IconDataAsync(prize.Icon);
        return state;
    }

    private async Task RefreshLaterAsync(SignedInAccount account)
    {
        await Task.Delay(6000);
        // Skips the refresh for an account forgotten during the wait.
        if (accounts.Contains(account)) await RefreshAsync(account);
    }

    /// <summary>
    /// Builds the game's arguments from a ticket fetched with the account's token. A session error
    /// forgets the account and publishes before rethrowing; other errors are rethrown unchanged.
    /// </summary>
    public async Task<string> GameArgumentsAsync(SignedInAccount account)
    {
        try
        {
            var ticket = await client.TicketAsync(account.Token);
            return $"--id={ticket.Username} --ticket={ticket.Ticket}";
        }
        catch (AccountException exception)
        {
            if (exception.Code == "session")
            {
                Forget(account);
                Publish(exception.Message);
            }
            throw;
        }
    }
}

/// <summary>
/// Code carries a server error code such as "session"; Status is compared with 401 in RefreshAsync
/// and is 0 when not given.
/// </summary>
internal sealed class AccountException : Exception
{
    public AccountException(string message, string? code = null, int status = 0) : base(message)
    {
        Code = code;
        Status = status;
    }

    public string? Code { get; }
    public int Status { get; }
}
