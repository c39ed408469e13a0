using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DallaLia.PelraLix;
using Xunit;

namespace Tests
{
   public class PracticeScriptsTests
   {
      // The scripts RunPracticeDbScripts runs for each product: found, in the order of their leading number, each tagged
      // $MSLSVC_VERSION|app|tables|version|. The first creates MSLSVC_GT at version 0 (run every time) in one statement,
      // as local-Advantage clients run it whole; the others carry a version above 0. Each app name is its own
      // version key "ver.<app>" in MSLSVC_GT.
      [Theory]
      [InlineData(typeof(FhCoreMedisoft))]
      [InlineData(typeof(FhCoreLytec))]
      public void ScriptsAreFoundOrderedAndTagged(Type coreType)
      {
         var core = (FhCoreBase)FormatterServices.GetUninitializedObject(coreType);
         var scripts = core.EnumPracticeDbScripts("").ToArray();
         Assert.Equal(new[] { "1.MSLSVC_GT.sql", "2.MSLSVC_Trigger.sql", "3.MSLSVC_sp_ImportTransaction.sql" }, scripts.Select(s => s.Item1));
         var apps = new string[scripts.Length];
         for (int i = 0; i < scripts.Length; i++)
         {
            string sql;
            using (var rd = new StreamReader(typeof(FhCoreBase).Assembly.GetManifestResourceStream(scripts[i].Item2)))
               sql = rd.ReadToEnd();
            int ix = sql.IndexOf("$MSLSVC_VERSION|");
            Assert.True(ix >= 0, scripts[i].Item1);
            string version = sql.Substring(ix).Split('|')[3];
            apps[i] = sql.Substring(ix).Split('|')[1].Trim();
            if (i == 0)
            {
               Assert.Equal("0", version);
               Assert.Contains("CREATE TABLE [MSLSVC_GT]", sql);
               Assert.DoesNotContain("\nGO\n", sql);
            }
            else
               Assert.True(FhCoreBase.Atoi(version) > 0, scripts[i].Item1);
         }
         Assert.Equal(scripts.Length, apps.Where(a => a != "").Distinct().Count());
      }
   }
}
