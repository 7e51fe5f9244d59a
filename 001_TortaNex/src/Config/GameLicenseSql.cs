using System;
using System.Collections.Generic;

namespace TortaNex.Config
{
    // Issue D (#5) writes this store.
    public class GameLicenseSql
    {
        public void InsertLicense(License license, string devKey) => throw new NotImplementedException("issue D");
        public void InsertLicensePack(List<License> licenses) => throw new NotImplementedException("issue D");
        public License PullLicense(string key) => throw new NotImplementedException("issue D");
    }
}
