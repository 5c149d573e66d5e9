/*
 * Builds an external location description from fixed building, floor and room text. It asks the
 * session for the best matching location for the users project's Location field. The matched full
 * name, or a no-match note, is then logged at debug level.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace VNConfigUtils
{
    class TestLocations
    {
        private void TestLocationMatching(MqCensusSessionCore session)
        {
            string log = "";
            try
            {
                

                MappedField field = new MappedField();
                field.CreateChoiceValIfMissing = true;
                field.ExternalFieldName = "bla bla";
                field.FieldID = UserAccount.DtsFields.Location.ID;

                VNDBUtils.Field projField = session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);

                LocationBase locInfo = new LocationBase();
                locInfo.Country = "";
                locInfo.City = "desk";
                // A city of "desk", in any letter case, is replaced by an empty string before
                // matching.
                if(locInfo.City != null && locInfo.City.ToLower() == "desk")
                {
                    locInfo.City = "";
                }

                locInfo.Building_School = "Campus A";
                locInfo.Floor = "Floor 2";
                locInfo.Room = "202";
                locInfo.RoomSubLocation = "";

                VNLocation loc = session.Locations.FindBestMatchFromExternalLocation(locInfo, projField, true);
                
                if(loc != null)
                {
                    log += loc.ResolveFullName();
                }
                else
                {
                    log += "\nNo valid location could be matched.";

                }
            }
            catch (Exception ex)
            { 
                MqEventLog.LogError(ex);
            }

            // Placed after the try block, so it still runs when an exception was caught, logging
            // whatever text was gathered by then.
            MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.DebugLevel3);
        }
    }
}
