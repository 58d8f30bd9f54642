/*
 * Supplies two URL strings, one for the FAQ and one for the login note.
 */
namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IBaseUrl
    {
        string GetFaq();
        string GetLoginNote();
    }
}
