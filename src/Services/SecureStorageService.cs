using Windows.Security.Credentials;

namespace Haruspis.Services;

/// <summary>
/// Wraps Windows PasswordVault for encrypted token storage.
/// </summary>
public class SecureStorageService
{
    /// <summary>
    /// Every credential from this instance is stored under this resource name, with the key as the
    /// username.
    /// </summary>
    private readonly string _resourceName;

    public SecureStorageService(string resourceName)
    {
        _resourceName = resourceName;
    }

    /// <summary>
    /// Save a credential. The username is typically a logical key like "access_token"
    /// and the password is the actual secret value.
    /// </summary>
    public virtual void Save(string key, string value)
    {
        // All errors are swallowed, so a failed save leaves no trace and callers cannot tell it
        // failed.
        try
        {
            var vault = new PasswordVault();

            // Remove existing credential first if it exists
            try
            {
                // Retrieve throws when no entry exists, which is why removal sits in its own try;
                // the old entry is removed before Add.
                var existing = vault.Retrieve(_resourceName, key);
                vault.Remove(existing);
            }
            catch
            {
                // Nothing to remove
            }

            vault.Add(new PasswordCredential(_resourceName, key, value));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retrieve a credential value by key. Returns null if not found.
    /// </summary>
    public virtual string? Get(string key)
    {
        // Retrieve throws for a missing key, so null covers both "not found" and any vault error.
        try
        {
            var vault = new PasswordVault();
            return vault.Retrieve(_resourceName, key)?.Password;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Delete a credential by key.
    /// </summary>
    public virtual void Delete(string key)
    {
        try
        {
            var vault = new PasswordVault();
            var credential = vault.Retrieve(_resourceName, key);
            if (credential != null)
            {
                vault.Remove(credential);
            }
        }
        catch
        {
            // Nothing to delete
        }
    }
}
