using System;
using ELLERA.Common.Models;
using DallaLia.Model;
using Newtonsoft.Json.Linq;

namespace DallaLia.PelraLix
{
   public abstract partial class FhCoreBase
   {
      #region Scheduling callable entry points
      /// <summary>
      /// Find patient based on patient information. Return chart no.
      /// </summary>
      public abstract string QueryPatientSched(FhConnection fhCon, string fnam, string lnam, string homePhone, string cellPhone, DateTime dob, string zip);

      /// <summary>
      /// Return the appointment interval to use for the input appointment reason.
      /// </summary>
      public abstract int GetDefaultAppointmentInterval(FhConnection fhCon, string apptReasonCode);

      /// <summary>
      /// Return the hours (0-2359) of the earliest and latest possible appointment. [0] = earliest, [1] = latest.
      /// </summary>
      public abstract int[] GetScheduleTimeRange(FhConnection fhCon);

      /// <summary>
      /// Create appointment.
      /// </summary>
      public abstract void CreateAppointmentSched(FhConnection fhCon, global::DallaLia.Model.AppointmentInfo appt);
      #endregion
   }
}
