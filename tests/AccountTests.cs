using System;
using System.Collections.Generic;
using Xunit;

namespace Dorteria.Tests
{
    public class AccountTests
    {
        [Fact]
        public void APostWithAStaleCsrfIsRefused()
        {
            Temp.Folder();
            Demo.Start();
            AccountClient client = new AccountClient { Website = Program.Website };
            client.Get("");
            // Each Get hands out a new token; putting the first one back makes it stale.
            string stale = client.Csrf;
            client.Get("");
            client.Csrf = stale;
            Exception e = Assert.ThrowsAny<Exception>(() => client.Post("action=login", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("username", "demo"),
                new KeyValuePair<string, string>("password", "dorteria")
            }));
            // A stale token must be refused with a message that says it expired.
            Assert.Contains("expired", e.Message);
        }
    }
}
