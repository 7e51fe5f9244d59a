/*
 * Keeps the named set of clubs, each a ClubData with a base shot, and keeps it in step with a JSON
 * file under the machine-wide common application data folder. The constructor loads that file if
 * it has content; otherwise it builds an eleven-club built-in bag and writes it out.
 * AddNewClubFromUI, RemoveClubFromList and PopulateFromImportedBag rewrite the file after a
 * change. _jsonFileContent keeps the last JSON read or written, so CompileClubs can rebuild Clubs
 * from it. Rebuilding makes new ClubData objects, so objects handed out earlier by GetClubData are
 * no longer the ones in Clubs.
 */
using TortaNex.Messaging.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace TortaNex.AutoShooter
{
    public class AutoShooterClubData
    {
        /// <summary>
        /// Shared by all users of the machine; SaveJsonFile creates the missing folders on this
        /// path before writing.
        /// </summary>
        private string _localJsonClubFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Northwind Sims", "Sim Settings", "Input Monitor", "shooterdefaults.json");

        /// <summary>
        /// Keyed by club name; every writer here uses ClubName as the key, so a key and its entry's
        /// ClubName match.
        /// </summary>
        public Dictionary<string, ClubData> Clubs = new Dictionary<string, ClubData>();

        /// <summary>
        /// Last JSON read from or written to disk; it stays empty until then, and CompileClubs
        /// treats that as a call for the built-in bag.
        /// </summary>
        private string _jsonFileContent = "";
        /// <summary>
        /// True only when the constructor loaded clubs from an existing non-empty file; it stays
        /// false when the built-in bag was used and saved.
        /// </summary>
        public bool UsingLocalDefaultsFile;

        public AutoShooterClubData()
        {
            // A missing or zero-length file gives the built-in bag, which is then saved so the
            // next start reads it from disk.
            if (!PullJsonFileVals())
            {
                CompileClubsInternally();
                SaveJsonFile();
            }
        }

        /// <summary>
        /// Returns true only when the file exists, is not empty and was parsed; a parse failure
        /// throws rather than falling back to the built-in bag.
        /// </summary>
        private bool PullJsonFileVals()
        {
            var returnVal = false;

            // The length check keeps a zero-byte file away from the JSON parser.
            if (File.Exists(_localJsonClubFilePath) && new FileInfo(_localJsonClubFilePath).Length > 0)
            {
                using (var file = new StreamReader(_localJsonClubFilePath))
                {
                    _jsonFileContent = file.ReadToEnd();
                    ParseClubData(_jsonFileContent);
                    returnVal = true;
                    UsingLocalDefaultsFile = true;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Replaces Clubs with fresh ClubData built from only the five base values of each entry's
        /// ShotMessage, so stored offsets and other message fields are dropped. Keys come from each
        /// entry's ClubName, not the JSON key. Two entries with the same ClubName make
        /// Dictionary.Add throw, which leaves Clubs partly filled.
        /// </summary>
        private void ParseClubData(string data)
        {
            var results = JsonConvert.DeserializeObject<Dictionary<string, ClubData>>(data);
            Clubs = new Dictionary<string, ClubData>();
            foreach (var cd in results.Values)
            {
                Clubs.Add(cd.ClubName, new ClubData(new ShotMessage
                {
                    BallDirection = cd.ShotMessage.BallDirection,
                    BallSpeed = cd.ShotMessage.BallSpeed,
                    LaunchAngle = cd.ShotMessage.LaunchAngle,
                    SpinAxis = cd.ShotMessage.SpinAxis,
                    SpinRate = cd.ShotMessage.SpinRate
                })
                {
                    ClubName = cd.ClubName
                });

                // The ClubData constructor gives ShotMessage and ShotMessageDefault the same
                // object, so this sets the putt flag on both. The ContainsKey check always holds
                // right after the Add.
                if (cd.ClubName == "Putter" && Clubs.ContainsKey("Putter"))
                {
                    Clubs["Putter"].ShotMessage.RecommendPuttDetected = true;
                }
            }
        }

        /// <summary>
        /// Replaces Clubs with eleven fixed clubs, Driver through Putter, and only the Putter has
        /// RecommendPuttDetected set. It does not touch _jsonFileContent or the file.
        /// </summary>
        private void CompileClubsInternally()
        {
            Clubs = new Dictionary<string, ClubData>
            {
                {
                    "Driver", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 167f,
                        LaunchAngle = 10.9f,
                        SpinAxis = 0.0f,
                        SpinRate = 2686f
                    })
                    {
                        ClubName = "Driver"
                    }
                },
                {
                    "3 Wood", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 158f,
                        LaunchAngle = 9.2f,
                        SpinAxis = 0.0f,
                        SpinRate = 3655f
                    })
                    {
                        ClubName = "3 Wood"
                    }
                },
                {
                    "5 Wood", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 152f,
                        LaunchAngle = 9.4f,
                        SpinAxis = 0.0f,
                        SpinRate = 4350f
                    })
                    {
                        ClubName = "5 Wood"
                    }
                },
                {
                    "4 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 142f,
                        LaunchAngle = 10.4f,
                        SpinAxis = 0.0f,
                        SpinRate = 4836f
                    })
                    {
                        ClubName = "4 Iron"
                    }
                },
                {
                    "5 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 132f,
                        LaunchAngle = 12.1f,
                        SpinAxis = 0.0f,
                        SpinRate = 5361f
                    })
                    {
                        ClubName = "5 Iron"
                    }
                },
                {
                    "6 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 127f,
                        LaunchAngle = 14.1f,
                        SpinAxis = 0.0f,
                        SpinRate = 6231f
                    })
                    {
                        ClubName = "6 Iron"
                    }
                },
                {
                    "7 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 120f,
                        LaunchAngle = 16.3f,
                        SpinAxis = 0.0f,
                        SpinRate = 7097f
                    })
                    {
                        ClubName = "7 Iron"
                    }
                },
                {
                    "8 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 115f,
                        LaunchAngle = 18.1f,
                        SpinAxis = 0.0f,
                        SpinRate = 7998f
                    })
                    {
                        ClubName = "8 Iron"
                    }
                },
                {
                    "9 Iron", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 109f,
                        LaunchAngle = 20.4f,
                        SpinAxis = 0.0f,
                        SpinRate = 8647f
                    })
                    {
                        ClubName = "9 Iron"
                    }
                },
                {
                    "Pitching Wedge", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 102.0f,
                        LaunchAngle = 24.2f,
                        SpinAxis = 0.0f,
                        SpinRate = 9304f
                    })
                    {
                        ClubName = "Pitching Wedge"
                    }
                },
                {
                    "Putter", new ClubData(new ShotMessage
                    {
                        BallDirection = 0.0f,
                        BallSpeed = 16,
                        LaunchAngle = 0,
                        SpinAxis = 0.0f,
                        SpinRate = 0.0f,
                        RecommendPuttDetected = true
                    })
                    {
                        ClubName = "Putter"
                    }
                }
            };

        }

        /// <summary>
        /// Writes Clubs over the default file, deleting any old copy first. The whole ClubData is
        /// serialized, including offsets and ShotMessageDefault, but ParseClubData reads back only
        /// ClubName and the ShotMessage base values.
        /// </summary>
        private void SaveJsonFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_localJsonClubFilePath));
            var clubsJson = JsonConvert.SerializeObject(Clubs);
            // CompileClubs reloads from this content, so it must hold the clubs just saved.
            _jsonFileContent = clubsJson;
            if (File.Exists(_localJsonClubFilePath))
            {
                File.Delete(_localJsonClubFilePath);
            }

            using (var file = new StreamWriter(_localJsonClubFilePath))
            {
                file.Write(clubsJson);
            }
        }

        /// <summary>
        /// Exports Clubs to any path the caller chooses and creates its folders. Unlike
        /// SaveJsonFile, it leaves _jsonFileContent and the default file as they are.
        /// </summary>
        public void SaveJsonFileToDir(string filePath)
        {
            var clubsJson = JsonConvert.SerializeObject(Clubs);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (var file = new StreamWriter(filePath))
            {
                file.Write(clubsJson);
            }
        }

        /// <summary>
        /// Replaces Clubs with an imported bag and then makes it the new default by saving it over
        /// the default file. A missing path does nothing and reports nothing. A bad file throws
        /// from ParseClubData before anything is saved.
        /// </summary>
        public void PopulateFromImportedBag(string filePath)
        {
            if (File.Exists(filePath))
            {
                using (var file = new StreamReader(filePath))
                {
                    _jsonFileContent = file.ReadToEnd();
                    ParseClubData(_jsonFileContent);
                }
                SaveJsonFile();
            }
        }

        public void CompileClubs()
        {
            // Content of 0 or 1 character counts as no saved bag; anything longer is parsed and
            // must be valid JSON.
            if (_jsonFileContent.Length > 1)
            {
                ParseClubData(_jsonFileContent);
            }
            else
            {
                CompileClubsInternally();
            }
        }

        /// <summary>
        /// Stores the caller's ClubData object itself. A name already present returns false and
        /// leaves both Clubs and the file unchanged.
        /// </summary>
        public bool AddNewClubFromUI(ClubData cd)
        {
            var returnVal = false;
            if (!Clubs.ContainsKey(cd.ClubName))
            {
                Clubs.Add(cd.ClubName, cd);
                SaveJsonFile();
                returnVal = true;
            }

            return returnVal;
        }

        /// <summary>
        /// An unknown name is ignored and nothing is written.
        /// </summary>
        public void RemoveClubFromList(string name)
        {
            if (Clubs.ContainsKey(name))
            {
                Clubs.Remove(name);
                SaveJsonFile();
            }
        }

        public bool CheckIfClubNameExists(string name)
        {
            return Clubs.ContainsKey(name);
        }

        /// <summary>
        /// An unknown name gives a new blank ClubData named NONE with zero base values, and it is
        /// not added to Clubs.
        /// </summary>
        public ClubData GetClubData(string clubName)
        {
            if (Clubs.ContainsKey(clubName))
            {
                return Clubs[clubName];
            }

            return new ClubData();
        }
    }
}
