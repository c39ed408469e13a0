/*
 * Reads one stored eligibility result, chosen by the numeric id in the first form argument, and
 * turns it into RequestData for the results dialog. Numeric status columns are mapped to display
 * text and the patient name is built from its parts; both feed the detail list and the web
 * request. The web request (URL, headers and JSON body) is built only when text mode is not
 * forced, a practice key is found and the record has a non-blank raw response. Otherwise Url stays
 * null and the dialog shows only the details.
 */
using System;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Text;

namespace LorvoNo.Forms
{
    internal class EligibilityVerificationResultsPresenter
    {
        internal CoreBase CoreImpl;

        FormContext Ctx;
        IEligibilityVerificationResultsForm Form;

        internal interface IEligibilityVerificationResultsForm : IFormBase
        {
        }

        internal class RequestData
        {
            internal string Url;
            internal NameValueCollection Headers;
            internal string Body;
            internal NameValueCollection Details;
        }

        internal EligibilityVerificationResultsPresenter(IEligibilityVerificationResultsForm form, FormContext ctx)
        {
            this.Form = form;
            this.Ctx = ctx;
            this.CoreImpl = LorvoNo.GetCoreImpl(this.Ctx.Server, this.Ctx.DbPath);
        }

        /// <summary>
        /// forceTextMode suppresses the web request, and the method also switches it on when no
        /// practice key is registered. int.Parse throws on a non-numeric id, and a missing record
        /// throws below; the form's OnLoad catches both.
        /// </summary>
        internal RequestData GetRequestData(bool forceTextMode = false)
        {
            var result = new RequestData();

            // The connection and record set are disposed when the block ends, after every field
            // has been read.
            using (var cnPractice = CoreImpl.NewPracticeCon())
            using (var rs = CoreImpl.GetEligibilityResultsData(cnPractice, int.Parse(Ctx.Args[0])))
            {
                if (rs.IsEof)
                    throw new Exception(string.Format("EDI transaction '{0}' not found", Ctx.Args[0]));

                string verificationStatus;

                // A missing VerificationStatus reads as -1, which no case handles, so it shows as
                // Unknown.
                switch (rs.I("VerificationStatus", -1))
                {
                    case 1:
                        verificationStatus = "Active";
                        break;
                    case 0:
                        verificationStatus = "Inactive";
                        break;
                    case -2:
                        verificationStatus = "Verifiction not attempted";
                        break;
                    case -3:
                        verificationStatus = "None";
                        break;
                    default:
                        verificationStatus = "Unknown";
                        break;
                }

                string status;
                // A missing Status defaults to int.MinValue rather than -1, since -1 is the code
                // for Aborted.
                switch (rs.I("Status", int.MinValue))
                {
                    case 1:
                        status = "Completed";
                        break;
                    case 0:
                        status = "Pending";
                        break;
                    case -1:
                        status = "Aborted";
                        break;
                    case -2:
                        status = "Build Failed";
                        break;
                    case -3:
                        status = "Send Failed";
                        break;
                    case -4:
                        status = "Parse Failed";
                        break;
                    case -5:
                        status = "Invalid Request Format";
                        break;
                    default:
                        status = "Unknown";
                        break;
                }


                // Builds "Last, First M" and leaves out empty parts together with their
                // separators. Doe/Jane/Q gives "Doe, Jane Q"; a blank last name gives "Jane Q".
                var patientName = rs.S("Last Name", "").Trim();
                if (!string.IsNullOrWhiteSpace(rs.S("First Name", "")))
                    patientName += ((patientName == "") ? "" : ", ") + rs.S("First Name").Trim();
                if (!string.IsNullOrWhiteSpace(rs.S("Middle Initial", "")))
                    patientName += ((patientName == "") ? "" : " ") + rs.S("Middle Initial").Trim();

                //Get practice key
                var practiceKey = CoreImpl.GetEnterprisePracticeKey();
                // Without a practice key, the user either sees a message box or the server log
                // records the message, depending on a server setting. Either way text mode is
                // forced, so no web request is built.
                if (practiceKey == null)
                {
                    var message = "Registration not found for eligibility view.  Only basic information will be shown.";
                    if (LorvoNo.GetShowEnterpriseRegistrationErrors(this.Ctx.Server))
                        MessageBox.Show(message, "Registration Not Found", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    else
                        LorvoNo.ServerLogError(this.Ctx.Server, message);
                    forceTextMode = true;
                }

                // HasFld lets records without a RawResponse column fall back to text mode.
                if (!forceTextMode && rs.HasFld("RawResponse") && !string.IsNullOrEmpty(rs.S("RawResponse", "").Trim()))
                {
                    result.Url = LorvoNo.Fry(LorvoNo.GetSetting(this.Ctx.Server, "DralerexEnterpriseApiUrl"), false, true) + "/eligibilityBenefits";
                    var key = LorvoNo.Fry(LorvoNo.GetSetting(this.Ctx.Server, "DralerexEnterpriseKey"), false, true);
                    // The Authorization value is a scheme name followed by the Base64 of the UTF-8
                    // text key:practiceKey.
                    var authHeader = "erx-customer-auth " + Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":" + practiceKey));

                    result.Headers = new NameValueCollection();
                    result.Headers.Add("Content-Type", "application/json");
                    result.Headers.Add("Authorization", authHeader);

                    var response = rs.S("RawResponse").Trim();

                    // The body is JSON nested inside a JSON string. JsonConvert.ToString quotes
                    // and escapes each value of the hand-built inner object. The whole inner
                    // object is then quoted again as the value of "request", e.g.
                    // {"request":"{\"PatientFullName\":\"Doe, Jane\",...}"}.
                    var request = new StringBuilder("{");
                    request.AppendFormat("\"PatientFullName\":{0}", JsonConvert.ToString(patientName));
                    request.AppendFormat(",\"EligibilityStatus\":{0}", JsonConvert.ToString(verificationStatus));
                    request.AppendFormat(",\"ResponseStatus\":{0}", JsonConvert.ToString(status));
                    request.AppendFormat(",\"RawEligibilityBenefitsString\":{0}", JsonConvert.ToString(response));
                    request.Append("}");

                    result.Body = "{\"request\":" + JsonConvert.ToString(request.ToString()) + "}";

                    // Logged only when the DebugWebServices setting equals "true", ignoring case.
                    // The log line includes the full body.
                    if (LorvoNo.GetSetting(this.Ctx.Server, "DebugWebServices").ToLower() == "true")
                    {
                        LorvoNo.ServerLogDebug(this.Ctx.Server, "EligibilityVerificationResults url: " + result.Url + "\r\n... req: " + result.Body);
                    }
                }

                // Insertion order here is the order in which the form prints the fields.
                result.Details = new NameValueCollection();
                result.Details.Add("ID", rs.S("ID", ""));
                result.Details.Add("EDI Transaction ID", rs.S("EDITransactionID", ""));
                result.Details.Add("Batch ID", rs.S("BatchID", ""));
                result.Details.Add("Chart Number", rs.S("Chart Number", ""));
                result.Details.Add("Insurance Code", rs.S("Insurance Code", ""));
                result.Details.Add("Provider Code", rs.S("Provider Code", ""));
                result.Details.Add("Appointment ID", rs.S("Appointment ID", ""));
                // Case Number appears only when the record has that column.
                if (rs.HasFld("Case Number"))
                    result.Details.Add("Case Number", rs.S("Case Number", ""));
                result.Details.Add("User Code", rs.S("User_Code", ""));
                result.Details.Add("Date Created", rs.S("Date_Created", ""));
                result.Details.Add("Date Modified", rs.S("Date_Modified", ""));
                result.Details.Add("Verification Date", rs.S("TransactionDate", ""));
                result.Details.Add("Transaction Status", status);
                result.Details.Add("Transaction Details", rs.S("TransactionDetails", ""));
                result.Details.Add("Verification Status", verificationStatus);
                result.Details.Add("Verification Details", rs.S("VerificationDetails", ""));
                // Request is added only when the field holds something other than the literal "270
                // Request". A missing field reads as that default and is skipped.
                if (rs.S("Request", "270 Request") != "270 Request")
                    result.Details.Add("Request", rs.S("Request").Trim());
                result.Details.Add("Response", rs.S("Response", "").Trim());
            }

            return result;
        }
    }
}
