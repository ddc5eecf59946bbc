using VeltaNor.Models;

namespace DORLEDEX.Tests
{
    public sealed class AppConfigTests
    {
        [Fact]
        public void GetResticRepositoryRules()
        {
            var cfg = new AppConfig { Host = "h", Port = 8000, User = "bob", RepoPath = "/{user}/repo" };
            Assert.Equal("rest:https://h:8000/bob/repo", cfg.GetResticRepository());
            // The password goes into the URL percent-encoded, so "@" becomes "%40".
            Assert.Equal("rest:https://bob:p%40ss@h:8000/bob/repo", cfg.GetResticRepository("p@ss"));

            cfg.UseHttps = false;
            cfg.RepoPath = "backups";
            // Without a {user} placeholder the user is appended as the last segment; an empty
            // RepoPath leaves only the user.
            Assert.Equal("rest:http://h:8000/backups/bob", cfg.GetResticRepository());
            cfg.RepoPath = "";
            Assert.Equal("rest:http://h:8000/bob", cfg.GetResticRepository());

            cfg.Backend = "SFTP";
            cfg.RepoPath = "/srv/repo";
            // SFTP ignores the password argument.
            Assert.Equal("sftp:bob@h:/srv/repo", cfg.GetResticRepository("ignored"));
            cfg.RepoPath = "/{user}";
            Assert.Equal("sftp:bob@h:/bob", cfg.GetResticRepository());
        }
    }
}
