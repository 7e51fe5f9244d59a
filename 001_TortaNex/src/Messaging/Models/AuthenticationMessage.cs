/*
 * Authentication payload sent by a client. UseEncryption and MeetsMinVersion are worked out from
 * ConnectionVersion by calling CompareVersion with a fixed threshold, which compares the dotted
 * numeric parts from left to right.
 */
using TortaNex.Config;
using TortaNex.Server;
using System;

namespace TortaNex.Messaging.Models
{
    public class AuthenticationMessage
    {
        public string Type { get; set; } = "AuthenticationMessage";
        public string ConnectionVersion { get; set; } = "0.0.0.0";
        public GameType GameType { get; set; } = GameType.Golf;
        public string GameVersion { get; set; } = "0.0.0.0";
        public long Time { get; set; }
        public string SecretKey { get; set; } 
        public string AssemblyName { get; set; }
        public ClientType ClientType { get; set; }

        public bool UseEncryption
        {
            get
            {
                return CompareVersion("0.9.9.9"); //Change this to test encryption with new versions.
            }
        }

        public bool MeetsMinVersion
        {
            get
            {
                return CompareVersion("0.0.0.0"); //If wanting more control over client minimum allowed version change this.
            }
        }
        public AuthenticationMessage() { }

        bool CompareVersion(string min)
        {
            bool result = true;
            string[] minVersionParts = min.Split('.');
            string[] versionParts = ConnectionVersion.Split('.');
            if(minVersionParts.Length == versionParts.Length)
            {
                for (int i = 0; i < minVersionParts.Length; i++)
                {
                    int minVerNum = int.Parse(minVersionParts[i]);
                    int verNum = int.Parse(versionParts[i]);
                    if(verNum != minVerNum)
                    {
                        if(verNum < minVerNum)
                        {
                            result = false;
                            break;
                        }
                        else if(verNum > minVerNum)
                        {
                            // The first part that is higher settles the result, and later parts
                            // are never read.
                            break;
                        }
                    }
                }
            }
            return result;
        }
    }
}
