// Stands in for the server's user manager (IUserManager): users come from <data>/users.json
// ([{Name, Id, Token, IsAdministrator}]), each with a fixed access token; a policy update raises
// OnUserUpdated as the server does.
using System.Text.Json;
using Jellyfin.Data;
using Jellyfin.Data.Events;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using Jellyfin.Extensions.Json;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Users;

namespace JellyfinHost;

public sealed class UserManager : IUserManager
{
    private sealed record UserRecord(string Name, Guid Id, string Token, bool IsAdministrator);

    private readonly Dictionary<Guid, User> _users = new();
    private readonly Dictionary<string, User> _tokens = new(StringComparer.Ordinal);

    public UserManager(string dataDir)
    {
        var file = Path.Combine(dataDir, "users.json");
        // Users come only from this file, read once at construction; the server keeps its users in
        // its database. A missing file leaves no users, and a later record with the same id or
        // token replaces the earlier one.
        var records = File.Exists(file) ? JsonSerializer.Deserialize<UserRecord[]>(File.ReadAllText(file), JsonDefaults.Options) ?? [] : [];
        foreach (var record in records)
        {
            var user = new User(record.Name, "DefaultAuthenticationProvider", "DefaultPasswordResetProvider") { Id = record.Id };
            user.AddDefaultPermissions();
            user.AddDefaultPreferences();
            user.SetPermission(PermissionKind.IsAdministrator, record.IsAdministrator);
            _users[user.Id] = user;
            _tokens[record.Token] = user;
        }
    }

    public event EventHandler<GenericEventArgs<User>>? OnUserUpdated;

    public User? GetUserByToken(string token) => _tokens.GetValueOrDefault(token);
    public User? GetUserById(Guid id) => _users.GetValueOrDefault(id);
    public IEnumerable<User> GetUsers() => throw new NotImplementedException();
    public IEnumerable<Guid> GetUsersIds() => _users.Keys;

    /// <summary>
    /// Only six policy fields are filled, and every other UserDto and UserPolicy member keeps its
    /// default. The server fills the whole policy and the user's configuration.
    /// </summary>
    public UserDto GetUserDto(User user, string? remoteEndPoint = null) => new()
    {
        Id = user.Id,
        Name = user.Username,
        Policy = new UserPolicy
        {
            IsAdministrator = user.HasPermission(PermissionKind.IsAdministrator),
            IsDisabled = user.HasPermission(PermissionKind.IsDisabled),
            EnableAllFolders = user.HasPermission(PermissionKind.EnableAllFolders),
            EnabledFolders = user.GetPreferenceValues<Guid>(PreferenceKind.EnabledFolders),
            AuthenticationProviderId = user.AuthenticationProviderId,
            PasswordResetProviderId = user.PasswordResetProviderId
        }
    };

    public Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        // The change is kept only in memory, whereas the server saves the updated user.
        var user = _users[userId];
        user.SetPermission(PermissionKind.IsAdministrator, policy.IsAdministrator);
        user.SetPermission(PermissionKind.IsDisabled, policy.IsDisabled);
        user.SetPermission(PermissionKind.EnableAllFolders, policy.EnableAllFolders);
        user.SetPreference(PreferenceKind.EnabledFolders, policy.EnabledFolders);
        OnUserUpdated?.Invoke(this, new GenericEventArgs<User>(user));
        return Task.CompletedTask;
    }

    public Task InitializeAsync() => throw new NotImplementedException();
    public User? GetFirstUser() => throw new NotImplementedException();
    public User? GetUserByName(string name) => throw new NotImplementedException();
    public Task RenameUser(Guid userId, string oldName, string newName) => throw new NotImplementedException();
    public Task UpdateUserAsync(User user) => throw new NotImplementedException();
    public Task<User> CreateUserAsync(string name) => throw new NotImplementedException();
    public Task DeleteUserAsync(Guid userId) => throw new NotImplementedException();
    public Task ResetPassword(Guid userId) => throw new NotImplementedException();
    public Task ChangePassword(Guid userId, string newPassword) => throw new NotImplementedException();
    public Task<User?> AuthenticateUser(string username, string password, string remoteEndPoint, bool isUserSession) => throw new NotImplementedException();
    public Task<ForgotPasswordResult> StartForgotPasswordProcess(string enteredUsername, bool isInNetwork) => throw new NotImplementedException();
    public Task<PinRedeemResult> RedeemPasswordResetPin(string pin) => throw new NotImplementedException();
    public NameIdPair[] GetAuthenticationProviders() => throw new NotImplementedException();
    public NameIdPair[] GetPasswordResetProviders() => throw new NotImplementedException();
    public Task UpdateConfigurationAsync(Guid userId, UserConfiguration config) => throw new NotImplementedException();
    public Task ClearProfileImageAsync(User user) => throw new NotImplementedException();
}
