/*
 * Contract for saving, reading and deleting a stored login by site and identity.
 */
namespace RokAccountNotes.Persistence;

public interface IWebsiteCredentialStore
{
    void Save(string site, string identity, string password);
    StoredWebsiteLogin Read(string site, string identity);
    void Delete(string site, string identity);
}
