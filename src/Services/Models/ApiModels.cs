/*
 * Data shapes carried in the JSON the client exchanges with its web services: a sign-in answer
 * with a token and its expiry, settings flags, a version-update description, exchange groups and
 * destinations, and the answers and bodies of study uploads, sends and jobs. They carry no
 * behaviour beyond the display text of Destination. JobResultMessage only adds an outer "data"
 * layer around JobResult, and the nested classes mirror nested JSON objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelemedicineDicomListener.Services.Models
{
    public class SignInResponseModel
    {
        public AccessTokenModel AccessToken { get; set; }

        public UserInfoModel UserInfo { get; set; }

        public class AccessTokenModel
        {
            public string Token { get; set; }

            public DateTime ExpiresAt { get; set; }
        }

        public class UserInfoModel
        {
            public Guid Id { get; set; }

            public string Email { get; set; }
        }
    }

    public class DoctorLightClientSetting
    {
        public bool IsModalityWorklistEnabled { get; set; }
    }

    public enum ApplicationUpdateType
    {
        Major,
        Minor,
        Patch,
    }

    public class ApplicationSettingResponse
    {
        public ApplicationUpdateSetting Version { get; set; }
    }

    public class ApplicationUpdateSetting
    {
        public string LatestVersion { get; set; }

        /// <summary>
        /// Nullable, so a missing or null field stays null instead of falling back to Major, the
        /// enum's zero value.
        /// </summary>
        public ApplicationUpdateType? UpdateType { get; set; }

        /// <summary>
        /// Also null when the answer omits it, which keeps that case apart from an explicit false.
        /// </summary>
        public bool? IsMandatory { get; set; }

        public string DownloadUrl { get; set; }

        public string Title { get; set; }

        public string ReleaseNotes { get; set; }
    }

    public class ExchangeGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsCorporate { get; set; }
    }

    public class Destination
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Shows the name, or the Guid text when Name is null; an empty name is kept as it is,
        /// because ?? replaces only null.
        /// </summary>
        public override string ToString() => Name ?? Id.ToString();
    }

    /// <summary>
    /// Returned by the view upload and sent back unchanged to the view load.
    /// </summary>
    public class ApiUploadedStudy
    {
        public string Id { get; set; }

        public string StudyInstanceUid { get; set; }
    }

    public class StudyPdfReportUploadResponse
    {
        public string StudyInstanceUid { get; set; }
    }

    /// <summary>
    /// XLoad's answer to an upload, a send or a download request (no wrapper); "IsSuccesful" is spelled as the server does.
    /// </summary>
    public class JobResult
    {
        public bool IsSuccesful { get; set; }

        public JobInfo Result { get; set; }

        public class JobInfo
        {
            public string JobId { get; set; }
        }
    }

    /// <summary>
    /// The download request's whole body, whose "data" holds the JobResult.
    /// </summary>
    public class JobResultMessage
    {
        /// <summary>
        /// Without this attribute the serializer would look for a member named after the property,
        /// Result, instead of "data".
        /// </summary>
        [JsonPropertyName("data")]
        public JobResult Result { get; set; }
    }

    public class JobResponseBasic
    {
        public string JobStatus { get; set; }
    }

    public class JobResponseSpecific
    {
        /// <summary>
        /// Each entry wraps its payload in Value, one level deeper than the list itself, so the id,
        /// status and token are read as JobItems[i].Value.
        /// </summary>
        public List<JobItem> JobItems { get; set; }

        public class JobItem
        {
            public JobItemValue Value { get; set; }
        }

        public class JobItemValue
        {
            public string Id { get; set; }

            public string Status { get; set; }

            public string DownloadToken { get; set; }
        }
    }

    public class CloudExchangeSendData
    {
        public List<string> StudyFileIds { get; set; }

        public List<string> DestinationIds { get; set; }

        public bool IgnoreEmail { get; set; }
    }

    public class CloudExchangeInviteSendData
    {
        public List<string> StudyFileIds { get; set; }

        public string Email { get; set; }

        public bool IsExchangeUser { get; set; }
    }
}
