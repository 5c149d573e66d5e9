/*
 * Writes recent-user, active-time, status and asset-type values onto four asset records in two
 * pairs, then loads each asset through the session and calls AssignFromRecentUser on it with one
 * shared parameter object. No result is checked, so outcomes must be observed elsewhere.
 */
using System;

using MqCenCore;

namespace VNConfigUtils
{
  public class TestAutoAssign
  {
    public void TestAutoAssign_Immediate(VNProject proj)
    {
      // One collection is reused for both updates, and the second pair's Add calls come after the
      // first Update has already run.
      FieldValueCollection fvc = proj.FieldValuesToSave();

      fvc.Add(Asset.DtsFields.RecentUsers, "teacher.one@school.example");
      // Each entry is a date, a colon and a number of minutes, one per line; the first entry is
      // stamped 200 minutes before now.
      fvc.Add(Asset.DtsFields.ActiveTimes, DateTime.Now.AddMinutes(-200) + ": 20 min\n2026-05-09: 10 min");
      fvc.Add(Asset.DtsFields.Status, (int)AssetStatus.InUse);
      fvc.Add(Asset.DtsFields.AssetType, (int)AssetType.VNLenovo7217);
      proj.Records.Update(new int[]{ 10002, 10082 }, fvc);

      // The second pair lists several users, separated by a newline and by a space.
      fvc.Add(Asset.DtsFields.RecentUsers, "user.two@mail.example\nteacher.one@school.example user.three@host.example");
      fvc.Add(Asset.DtsFields.ActiveTimes, DateTime.Now.AddMinutes(-200) + ": 20 min\n2026-05-09: 10 min");
      fvc.Add(Asset.DtsFields.Status, (int)AssetStatus.InUse);
      fvc.Add(Asset.DtsFields.AssetType, (int)AssetType.LenovoN22);
      proj.Records.Update( new int[] { 10100, 10342 }, fvc);

      AssetAutoAllocator allocator = new AssetAutoAllocator(proj);
      Asset a = proj.Session.AssetCollection.GetAsset(10002);
      // Only the consecutive-days threshold is set, to zero; every other parameter keeps its
      // default.
      AssetAutoAllocator.AutoAssignParams p = new AssetAutoAllocator.AutoAssignParams()
      {
        AssignAfterConsecutiveDays = 0
      };
      allocator.AssignFromRecentUser(a, p);

      a = proj.Session.AssetCollection.GetAsset(10082);
      allocator.AssignFromRecentUser(a, p);

      a = proj.Session.AssetCollection.GetAsset(10100);
      allocator.AssignFromRecentUser(a, p);

      a = proj.Session.AssetCollection.GetAsset(10342);
      allocator.AssignFromRecentUser(a, p);
    }

  }
}
