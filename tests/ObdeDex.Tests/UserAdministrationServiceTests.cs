/*
 * Tests the list rules of UserAdministrationService and its save and reload through the settings
 * file. The tests make their own instances with the internal constructor, and these read and write
 * the same file as the singleton.
 */
using ObdeDex.Models;
using ObdeDex.Services;
using Xunit;

namespace ObdeDex.Tests
{
    public class UserAdministrationServiceTests
    {
        private static UserAdministrationService EmptyService()
        {
            // Clearing both lists triggers saves, so the file is emptied as well as the new
            // instance.
            var service = new UserAdministrationService();
            service.WhiteList.Clear();
            service.BlackList.Clear();
            return service;
        }

        [Fact]
        public void BlackListedNameOrAddressIsRefused()
        {
            var service = EmptyService();
            service.AddToBlackList("", "sidorov");
            // An entry with only an IP refuses any user name from that address.
            service.AddToBlackList("127.0.0.7", "");

            Assert.False(service.IsAllowed("sidorov", "127.0.0.1:50000"));
            Assert.False(service.IsAllowed("petrov", "127.0.0.7:50000"));
            Assert.True(service.IsAllowed("petrov", "127.0.0.1:50000"));
            service.BlackList.Clear();
        }

        [Fact]
        public void WithEntriesInTheWhiteListOnlyTheyPass()
        {
            var service = EmptyService();
            // An empty User does not restrict the white list, so petrov still passes.
            service.WhiteList.Add(new User());
            Assert.True(service.IsAllowed("petrov", "127.0.0.1:50000"));

            service.AddToWhiteList("", "ivanov");
            Assert.True(service.IsAllowed("ivanov", "127.0.0.1:50000"));
            Assert.False(service.IsAllowed("petrov", "127.0.0.1:50000"));
            service.WhiteList.Clear();
        }

        [Fact]
        public void EntriesAreSavedAndLoadedAgainWithoutEmptyOnes()
        {
            var service = EmptyService();
            service.AddToWhiteList("127.0.0.5", "ivanov");
            // The second identical add is skipped, so only one entry is saved.
            service.AddToWhiteList("127.0.0.5", "ivanov");
            service.BlackList.Add(new User());
            service.BlackList.Add(new User());
            // Setting a field on an existing entry saves through the PropertyChanged subscription,
            // not through a list change.
            service.BlackList[1].UserName = "sidorov";

            // A new instance reloads the file. It finds one white entry, and only sidorov in the
            // black list, because the empty User was not written.
            var loaded = new UserAdministrationService();
            var user = Assert.Single(loaded.WhiteList);
            Assert.Equal("127.0.0.5", user.Ip);
            Assert.Equal("ivanov", user.UserName);
            Assert.Equal("sidorov", Assert.Single(loaded.BlackList).UserName);

            // Each Clear saves, so a further instance loads empty lists.
            loaded.WhiteList.Clear();
            loaded.BlackList.Clear();
            var cleared = new UserAdministrationService();
            Assert.Empty(cleared.WhiteList);
            Assert.Empty(cleared.BlackList);
        }
    }
}
