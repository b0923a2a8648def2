/*
 * Plain holder of a user name and password, not a content record.
 */
namespace Elvavex.ProjectsLib.Models
{
    public class LoginData
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
