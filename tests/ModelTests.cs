using System;
using ELLERA.Common.Models;
using PelraLix;
using Xunit;

namespace Tests
{
   public class ModelTests
   {
      [Fact]
      public void BillingPostReadsAsTheMobileAppSendsIt()
      {
         var req = FhMessage.MakeRequest("MOBILE.PUT.BILLING");
         // The body is as the mobile app sends it: a birth date with no zone, Units as a JSON
         // number, and a second detail that carries only a note.
         req.PushArg("{\"AppointmentId\":12,\"BirthDate\":\"1980-01-02T00:00:00\",\"ChartID\":\"CH001\",\"CaseNumber\":3," +
            "\"Details\":[{\"ProcedureCode\":\"99213\",\"ProcedureModifier1\":\"25\",\"Units\":1.5,\"DiagnosisCodes\":[\"E11.9\",\"I10\"]},{\"BillingNote\":\"Follow up\"}]}");
         var billing = req.GetArg<BillingPost>(0);
         Assert.Equal(new DateTime(1980, 1, 2), billing.BirthDate);
         Assert.Equal(1.5m, billing.Details[0].Units);
         Assert.Equal(new[] { "E11.9", "I10" }, billing.Details[0].DiagnosisCodes);
         Assert.Equal("Follow up", billing.Details[1].BillingNote);
      }

      [Fact]
      public void AppointmentDetailGoesToTheMobileAppAsJson()
      {
         var detail = new AppointmentDetail
         {
            AppointmentInfo = new AppointmentInfo { Id = 7, AppointmentColor = new AppointmentColor { RGB = 0x0080FF } },
            PatientDetail = new PatientDetail { Patient = new PatientInfo { ChartId = "CH001", PrimaryAddress = new AddressInfo { Zip = "62701" } } }
         };
         string json = FhMessage.MakeResponse("OK", 1).PushArg(detail).GetArg<string>(0);
         // RGB 0x0080FF is written as separate channels with the low byte as red: FF gives Red
         // 255, 80 gives Green 128, 00 gives Blue 0.
         Assert.Contains("\"AppointmentColor\":{\"Red\":255,\"Green\":128,\"Blue\":0}", json);
         // An eligibility status that was never set is sent as -3.
         Assert.Contains("\"EligibilityStatus\":-3", json);
         // Unset address fields are written as null, not left out.
         Assert.Contains("\"PrimaryAddress\":{\"Address1\":null,\"Address2\":null,\"City\":null,\"State\":null,\"Zip\":\"62701\"}", json);
         // A TimeSpan is sent as "hh:mm:ss", so 8 hours becomes "08:00:00".
         Assert.Contains("\"StartTime\":\"08:00:00\"", FhMessage.MakeResponse("OK", 1).PushArg(new ProviderInfo { StartTime = TimeSpan.FromHours(8) }).GetArg<string>(0));
      }
   }
}
