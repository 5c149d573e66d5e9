/*
 * Builds an external location from fixed parts and clears the city when it is "desk" in any letter
 * case. It then asks the session's locations for the best match against the Location field of the
 * users project. The matched full name, or a no-match note, is logged at Info level.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace VNConfigUtils
{
    internal class TestLocations
    {
        private void TestLocationMatching(MqCenCore.MqCensusSessionCore session)
        {
            // inf is logged after the try block, so a message is written even after an exception;
            // in that case it is still empty.
            string inf = "";
            try
            {
                MqCenCore.MappedField f = new MappedField();
                f.CreateChoiceValIfMissing = true;
                f.ExternalFieldName = "bla bla";
                f.FieldID = MqCenCore.UserAccount.DtsFields.Location.ID;
                VNDBUtils.Field locationField = session.Projects.GetUsersProject().Fields.GetField(MqCenCore.UserAccount.DtsFields.Location);
                LocationBase locBase = new LocationBase();
                locBase.Country = "";
                locBase.City = "desk";
                // The null check comes before ToLower; because City was just set to "desk", this
                // branch is always taken here and City ends up empty.
                if (locBase.City != null && locBase.City.ToLower() == "desk")
                {
                    locBase.City = "";
                }
                locBase.Building_School = "Campus A";
                locBase.Floor = "Floor 2";
                locBase.Room = "202";
                locBase.RoomSubLocation = "";

                VNLocation loc = session.Locations.FindBestMatchFromExternalLocation(locBase, locationField, true);
                if (loc != null)
                {
                    inf += loc.ResolveFullName();
                }
                else
                {
                    // The leading newline is part of the note that gets logged.
                    inf += "\nNo valid location could be matched.";
                }
            }
            catch (Exception runEx)
            {
                MqEventLog.LogError(runEx);
            }
            MqEventLog.LogInformation(inf, MqEventLog.EventLogLevel.Info);
        }
    }
}
