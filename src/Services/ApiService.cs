/*
 * Wraps two HTTP backends behind one static gateway: a portal API reached through HttpClient and
 * an XLoad service reached through XLoadClient. Callers first set each client's base address and
 * Consumer-Signature header, then sign in with UpdateToken, which stores the token, its expiry and
 * the user info and puts the same Bearer header on both clients. Upload methods send DICOM files
 * as multipart form data, and the exchange batch methods then poll an XLoad job and post a second
 * "send" request with the study ids the job produced. The refresh methods fill the shared
 * ExchangeGroups and Destinations dictionaries and LightClientSettings, and the download-listing
 * GETs sign in again and repeat once after a 401. Most failures are logged and raised through
 * OnRequestError, and every method reports its outcome as an ApiResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;
using TelemedicineDicomListener.Services.Models;
using TelemedicineDicomListener.Services.Models.Downloader;

namespace TelemedicineDicomListener.Services
{
    /// <summary>
    /// All state here is static, so the two clients, their default headers, the sign-in data and
    /// the cached dictionaries are shared by every caller in the process.
    /// </summary>
    public static class ApiService
    {
        /// <summary>
        /// Every endpoint below is a relative path resolved against the owning client's
        /// BaseAddress, so a base address with a path needs a trailing '/' or standard Uri
        /// resolution drops its last segment.
        /// </summary>
        const string API_URL_AUTHORIZATION = "api/v1/identity/signin";
        /// <summary>
        /// Filled by string.Format in UploadStudyForView, which puts the caller's salt argument
        /// straight into the path.
        /// </summary>
        const string API_URL_PROVIDER_UPLOADING_FOR_VIEW = "api/v1/studies/doctor/viewupload/{0}";   //0 - salt
        /// <summary>
        /// The {1:yyyy-MM-dd} item formats the study date inside the query string, and a null
        /// DateTime? makes string.Format write an empty studyDate value.
        /// </summary>
        const string API_URL_PROVIDER_PDF_REPORT_UPLOADING = "api/v1/studies/doctor/uploadstudyreport?patientStudyId={0}&studyDate={1:yyyy-MM-dd}";   //0 - patient id, 1 - study date
        const string API_URL_VIEW_UPLOADED_STUDY = "api/v1/studies/doctor/viewload";
        /// <summary>
        /// Portal list that RefreshExchangeGroups reads, asking the server to leave out read-only
        /// groups.
        /// </summary>
        const string API_URL_EXCHANGE_GROUPS_LIST = "api/v1/exchangegroups?includeReadonly=false";
        const string API_URL_EXCHANGE_DESTINATIONS_LIST = "api/v1/exchange/destinations";
        const string API_URL_DOCTOR_LIGHT_CLIENT_SETTINGS = "api/v1/doctors/light-client-settings";
        /// <summary>
        /// Read by GetApplicationSettingsAsync, which expects the body to be the settings object
        /// itself rather than the wrapped base response model.
        /// </summary>
        const string API_URL_APPLICATION_SETTINGS = "api/v2/applicationsettings?applicationType=LightClient";

        /// <summary>
        /// Example: page 2 with the default perPage gives
        /// "api/v1/lc_download/studies/?page=2&amp;perPage=30".
        /// </summary>
        const string API_URL_DOWNLOAD_STUDY_INFO = "api/v1/lc_download/studies/?page={0}&perPage={1}";   //0 - page number, 1 - per page
        const string API_URL_DOWNLOAD_STUDY_CHUNKS = "api/v1/lc_download/chunks";
        /// <summary>
        /// The chunk Guid is written with its default hyphenated format.
        /// </summary>
        const string API_URL_DOWNLOAD_STUDY_CHUNK = "api/v1/lc_download/chunks/{0}"; //0 - chunk id
        /// <summary>
        /// {0} receives the whole query collection built in GetStudiesForPacs, whose ToString
        /// yields the URL-encoded "name=value&amp;..." text.
        /// </summary>
        const string API_URL_GET_STUDIES_FOR_PACS = "api/v1/studies/pacsstudies?{0}"; //0 - query parameters

        /// <summary>
        /// The XLOAD_ paths below go to XLoadClient, whose Bearer header is set by the same sign-in
        /// as the portal client.
        /// </summary>
        const string XLOAD_URL_PROVIDER_UPLOADING = "api/Studies/Upload/Personal";
        const string XLOAD_URL_EXCHANGE_GROUP_UPLOADING = "api/Studies/Upload/Exchange";
        /// <summary>
        /// All three exchange batch methods upload to this path first and only differ in the send
        /// path they post to afterwards.
        /// </summary>
        const string XLOAD_URL_EXCHANGE_DESTINATION_UPLOADING = "api/Studies/Upload/CloudExchange";
        const string XLOAD_URL_EXCHANGE_DESTINATION_SENDING = "api/Studies/Upload/CloudExchangeSends";
        const string XLOAD_URL_EXCHANGE_INVITE_SENDING = @"api/Studies/Upload/CloudExchangeInviteSends";
        const string XLOAD_URL_EXCHANGE_PATIENT_SENDING = @"api/Studies/Upload/CloudExchangePatientSends";

        const string XLOAD_URL_JOB_DATA = "api/jobs/{0}/job";
        /// <summary>
        /// RequestDownloadJob posts a JSON array of study ids here to start a job whose status
        /// CheckDownloadJobStatus then reads.
        /// </summary>
        const string XLOAD_URL_DOWNLOAD_JOB = @"api/studies/download/pacs";

        /// <summary>
        /// DownloadStudyZip appends the download token directly after "token=" and issues a GET.
        /// </summary>
        const string XLOAD_URL_DOWNLOAD_FILE = "api/Studies/Download/Archive?token="; //empty body


        /// <summary>
        /// Both clients are created once and reused, so any change to their default headers applies
        /// to every later request on them.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();     //used for interaction with Portal
        private static readonly HttpClient XLoadClient = new HttpClient();    //used for interaction with XLoad
        /// <summary>
        /// Case-insensitive matching lets camelCase JSON properties fill the PascalCase model
        /// properties on deserialization.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Pseudo-group kept in ExchangeGroups at all times: it is in the initial dictionary and
        /// RefreshExchangeGroups adds it back after every clear.
        /// </summary>
        private static readonly ExchangeGroup UserStorage = new() { Id = Guid.Empty, Name = "User Storage" };

        /// <summary>
        /// Raised with the client that made the failing call as sender and the failed ApiResult as
        /// argument; handlers run inline before the method returns, and several failure paths
        /// (exceptions, GetApplicationSettingsAsync, DownloadStudyZip, missing job study ids) do
        /// not raise it.
        /// </summary>
        public static event EventHandler<ApiResult> OnRequestError;

        /// <summary>
        /// Keyed by group Id; starts with the UserStorage entry and is rebuilt by
        /// RefreshExchangeGroups.
        /// </summary>
        public static Dictionary<Guid, ExchangeGroup> ExchangeGroups { get; } = new Dictionary<Guid, ExchangeGroup> { { UserStorage.Id, UserStorage } };

        /// <summary>
        /// Empty until RefreshDestinations succeeds, and emptied again at the start of each
        /// refresh.
        /// </summary>
        public static Dictionary<Guid, Destination> Destinations { get; } = new Dictionary<Guid, Destination>();

        /// <summary>
        /// Set by a successful UpdateToken and set to null by a failed one or by a 401 from
        /// RequestDownloadJob.
        /// </summary>
        public static SignInResponseModel.UserInfoModel UserInfo { get; private set; }

        /// <summary>
        /// DateTime.MinValue until the first successful sign-in; no method here checks it before
        /// sending a request.
        /// </summary>
        public static DateTime AuthTokenExpiresAt { get; private set; }

        /// <summary>
        /// Holds the last token passed to SetAuthorizationToken, which is also the value in both
        /// clients' Authorization headers.
        /// </summary>
        public static string AuthToken { get; private set; }

        /// <summary>
        /// Null until RefreshDoctorLightClientSettings succeeds; a failed refresh keeps the
        /// previous value.
        /// </summary>
        public static DoctorLightClientSetting LightClientSettings { get; private set; }

        /// <summary>
        /// Returns null while no base address has been set.
        /// </summary>
        public static string GetHttpClientBaseAddress() => HttpClient.BaseAddress?.ToString();
        public static string GetXLoadClientBaseAddress() => XLoadClient.BaseAddress?.ToString();

        /// <summary>
        /// new Uri throws UriFormatException for a relative or malformed url, and HttpClient
        /// refuses to change BaseAddress once it has sent its first request, so this must be called
        /// before any API call.
        /// </summary>
        public static void SetHttpClientBaseAddress(string url) => HttpClient.BaseAddress = new Uri(url);
        public static void SetXLoadClientBaseAddress(string url) => XLoadClient.BaseAddress = new Uri(url);

        /// <summary>
        /// Remove before Add so that calling this again replaces the header instead of adding a
        /// second value under the same name.
        /// </summary>
        public static void SetHttpClientConsumerSignature(string sign)
        {
            HttpClient.DefaultRequestHeaders.Remove("Consumer-Signature");
            HttpClient.DefaultRequestHeaders.Add("Consumer-Signature", sign);
        }
        public static void SetXLoadClientConsumerSignature(string sign)
        {
            XLoadClient.DefaultRequestHeaders.Remove("Consumer-Signature");
            XLoadClient.DefaultRequestHeaders.Add("Consumer-Signature", sign);
        }

        /// <summary>
        /// One call authorizes both clients, which is why a single portal sign-in is enough for the
        /// XLoad calls as well.
        /// </summary>
        public static void SetAuthorizationToken(string token)
        {
            AuthToken = token;

            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            XLoadClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Runs before the first use of any member, which matters because HttpClient.Timeout, like
        /// BaseAddress, can only be changed before the first request.
        /// </summary>
        static ApiService()
        {
            // Increase default timeout for large uploads
            HttpClient.Timeout = TimeSpan.FromMinutes(30); // 30 minutes for study-report uploads
            XLoadClient.Timeout = TimeSpan.FromHours(2);   // 2 hours for long-running uploads/downloads
            // MinValue marks that no token has been obtained yet.
            AuthTokenExpiresAt = DateTime.MinValue;
        }


        // === PORTAL API === //


        public static async Task<ApiResult> UpdateToken(string username, string password)
        {
            // Signs in with the given credentials; the anonymous members serialize as "username"
            // and "password" because the default serializer keeps member names as written. There
            // is no try/catch, so network errors and a body that is not valid JSON reach the
            // caller as exceptions.
            var requestModel = new
            {
                username,
                password
            };

            var contentJson = JsonSerializer.Serialize(requestModel);
            using var requestContent = new StringContent(contentJson, Encoding.UTF8, "application/json");

            // Sent on the portal client; any Bearer header from an earlier sign-in goes along with
            // it.
            var responseMessage = await HttpClient.PostAsync(API_URL_AUTHORIZATION, requestContent);
            var responseJson = await responseMessage.Content.ReadAsStringAsync();

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<SignInResponseModel>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            // On failure the user info is cleared but the old token and expiry stay on both
            // clients.
            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.UpdateToken {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(HttpClient, apiResult);
                UserInfo = null;
            }
            else
            {
                // Expiry and user info are stored before the token is applied, so they describe
                // the same sign-in once the headers change.
                AuthTokenExpiresAt = responseModel.Data.AccessToken.ExpiresAt;
                UserInfo = responseModel.Data.UserInfo;

                SetAuthorizationToken(responseModel.Data.AccessToken.Token);
            }

            return apiResult;
        }
        // Batch upload of DICOM studies in a single request.
        public static async Task<ApiResult> UploadStudiesBatch(IEnumerable<FileInfo> files)
        {
            // Collect opened streams to dispose after HTTP call completes
            var openedStreams = new List<Stream>();

            // Every exception inside the try, including a missing or locked file in OpenRead and
            // request timeouts, becomes a failed ApiResult instead of propagating.
            try
            {
                // The multipart content is disposed when the try block exits, and the finally
                // below closes every opened file stream as well, including streams opened before
                // an exception was thrown.
                using var requestContent = new MultipartFormDataContent();

                // Each file becomes its own part, and all parts share the form name "file"; an
                // empty sequence sends a request holding only the "data" part.
                foreach (var file in files)
                {
                    var fs = file.OpenRead();
                    // The stream must stay open until PostAsync has read it, which is why it is
                    // disposed in the finally and not inside the loop.
                    openedStreams.Add(fs); // keep until after await

                    var streamContent = new StreamContent(fs);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    // Example: "IMG001" is sent as "IMG001.dcm", while "scan.DCM" keeps its name
                    // because the extension check ignores case.
                    var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase)
                        ? file.Name
                        : file.Name + ".dcm";

                    requestContent.Add(streamContent, "file", fileName);
                }

                // Produces the data part {"doChecksAndCorrections":true}.
                var batchData = new
                {
                    doChecksAndCorrections = true
                };
                var jsonData = JsonSerializer.Serialize(batchData);
                var jsonContent = new StringContent(jsonData, Encoding.UTF8, "application/json");

                requestContent.Add(jsonContent, "data");
                // The source header is attached to the multipart content's headers here, whereas
                // the exchange batch methods put it on the request message.
                requestContent.Headers.Add("X-Request-Source", "light-client-app");

                // Uses XLoadClient and its two-hour timeout rather than the portal client.
                var responseMessage = await XLoadClient.PostAsync(XLOAD_URL_PROVIDER_UPLOADING, requestContent);

                var responseBody = await responseMessage.Content.ReadAsStringAsync();

                // Goes through ParseResponse instead of FromBaseResponseModel so that error bodies
                // not shaped like the base response model still produce a readable message.
                var apiResult = ParseResponse(responseMessage, responseBody);

                if (!apiResult.Success)
                {
                    Log.WriteLineWithDate($"ApiService.UploadStudiesBatch {responseMessage.StatusCode}: {apiResult.Message}");
                    OnRequestError?.Invoke(XLoadClient, apiResult);
                }

                return apiResult;
            }
            catch (Exception ex)
            {
                Log.WriteLineWithDate($"ApiService.UploadStudiesBatch failed: {ex}");
                // StatusCode 0 marks that no HTTP response was obtained; no OnRequestError is
                // raised on this path.
                return new ApiResult
                {
                    Success = false,
                    StatusCode = 0,
                    Message = "Batch upload failed: " + DescribeException(ex)
                };
            }
            finally
            {
                foreach (var s in openedStreams)
                    s.Dispose();
            }
        }

        /// <summary>
        /// Success depends only on the HTTP status (200 to 299); the body merely supplies Message
        /// and Data when it parses. Example: a 502 with an empty body makes Deserialize throw
        /// JsonException and gives "HTTP 502 Bad Gateway", and a 413 with an HTML page gives "HTTP
        /// 413: " plus the first 300 flattened characters of that page.
        /// </summary>
        private static ApiResult ParseResponse(HttpResponseMessage responseMessage, string responseBody)
        {
            int code = (int)responseMessage.StatusCode;
            var result = new ApiResult
            {
                Success = 200 <= code && code <= 299,
                StatusCode = code
            };

            try
            {
                // A model that parses but carries no message still reaches the fallback below on
                // failure.
                var model = JsonSerializer.Deserialize<BaseResponseModel<object>>(responseBody, JsonSerializerOptions);
                result.Message = model?.Message;
                result.Data = model?.Data;
            }
            catch (JsonException)
            {
                // Response was not a base response model (e.g. an ASP.NET Core validation
                // ProblemDetails payload). Keep the raw body so the error popup shows a
                // meaningful reason instead of an empty message.
            }

            // A successful status keeps whatever message the body had, even an empty one.
            if (!result.Success && string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = string.IsNullOrWhiteSpace(responseBody)
                    ? $"HTTP {code} {responseMessage.ReasonPhrase}"
                    : $"HTTP {code}: {Shorten(responseBody)}";
            }

            return result;
        }

        /// <summary>
        /// Walks the InnerException chain from outermost to innermost and joins the distinct
        /// messages. Example: an outer exception with message A wrapping one with message B gives
        /// "A -&gt; B", and a chain A, B, A gives "A -&gt; B" because the repeated message is
        /// skipped.
        /// </summary>
        private static string DescribeException(Exception exception)
        {
            var messages = new List<string>();

            for (Exception current = exception; current != null; current = current.InnerException)
            {
                // The check is against every message collected so far, so repeats are dropped even
                // when they are not adjacent.
                if (!messages.Contains(current.Message))
                {
                    messages.Add(current.Message);
                }
            }

            return string.Join(" -> ", messages);
        }

        private static string Shorten(string text)
        {
            // Each CR and LF becomes a space before trimming, so "\r\n" turns into two spaces.
            // Example: a 1000-character body is cut to its first 300 characters plus "...", 303 in
            // all.
            string flat = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return flat.Length <= 300 ? flat : flat.Substring(0, 300) + "...";
        }

        /// <summary>
        /// Uploads one file to an exchange group in a single XLoad request and returns right after
        /// the response, with no job polling.
        /// </summary>
        public static async Task<ApiResult> UploadStudyToExchangeGroup(FileInfo file, Guid exchangeGroupId)
        {
            using (var fileStream = file.OpenRead())
            using (var streamContent = new StreamContent(fileStream))
            using (var requestContent = new MultipartFormDataContent())
            {
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase) ? file.Name : file.Name + ".dcm";
                requestContent.Add(streamContent, "file", fileName);
                // Property names serialize as written, so the JSON holds "isAutoSave",
                // "exchangeGroupId" (the Guid as a string) and "IsCorporate", the last taken from
                // application settings.
                var batchData = new { 
                    isAutoSave = true, 
                    exchangeGroupId = exchangeGroupId.ToString(), 
                    IsCorporate = Settings.Default.ApiUploadExchangeGroupCorporate 
                };
                var jsonData = JsonSerializer.Serialize(batchData);
                var jsonContent = new StringContent(jsonData, Encoding.UTF8, "application/json");
                requestContent.Add(jsonContent, "data");
                requestContent.Headers.Add("X-Request-Source", "light-client-app");

                // The PostAsync is outside the try below, so network failures and timeouts
                // propagate to the caller; only response handling is guarded.
                var responseMessage = await XLoadClient.PostAsync(XLOAD_URL_EXCHANGE_GROUP_UPLOADING, requestContent);
                var responseJson = await responseMessage.Content.ReadAsStringAsync();
                try
                {
                    var responseModel = JsonSerializer.Deserialize<BaseResponseModel<object>>(responseJson, JsonSerializerOptions);
                    ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

                    if (!apiResult.Success)
                    {
                        Log.WriteLineWithDate($"ApiService.UploadStudyToExchangeGroup({exchangeGroupId}) {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                        OnRequestError?.Invoke(XLoadClient, apiResult);
                    }

                    return apiResult;
                }
                catch (Exception)
                {
                    // Any exception while reading the response returns the raw body as the
                    // message, without logging or raising OnRequestError.
                    return new ApiResult { Success = false, Message = responseJson };
                }
            }
        }


        // === XLOAD API === //

        public static async Task<ApiResult> UploadExchangeStudiesBatch(IEnumerable<FileInfo> files, IEnumerable<Guid> exchangeDestinationIds)
        {
            // Runs in three steps: upload the files to the CloudExchange path and get a job id,
            // poll that job until it finishes and collect the study file ids it produced, then
            // post those ids with the destination ids to the CloudExchangeSends path. The try only
            // has a finally, so network exceptions and JSON errors outside the guarded first parse
            // reach the caller after the streams are closed.
            var openedStreams = new List<Stream>();
            try
            {
                // Builds the same file parts and data part as UploadStudiesBatch.
                using var requestContent = new MultipartFormDataContent();

                foreach (var file in files)
                {
                    var fs = file.OpenRead();
                    openedStreams.Add(fs);

                    var streamContent = new StreamContent(fs);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase)
                        ? file.Name
                        : file.Name + ".dcm";

                    requestContent.Add(streamContent, "file", fileName);
                }

                var batchData = new { doChecksAndCorrections = true };
                var jsonData = JsonSerializer.Serialize(batchData);
                var jsonContent = new StringContent(jsonData, Encoding.UTF8, "application/json");
                requestContent.Add(jsonContent, "data");

                // The source header goes on the request message via TryAddWithoutValidation, so it
                // is sent without format checks.
                using (var uploadRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_DESTINATION_UPLOADING))
                {
                    uploadRequest.Content = requestContent;
                    uploadRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app");

                    var responseMessage = await XLoadClient.SendAsync(uploadRequest);
                    var responseJson = await responseMessage.Content.ReadAsStringAsync();

                    JobResult responseModel;
                    // A first response that is not JSON returns failure with the raw body as
                    // message, with no log and no event.
                    try { responseModel = JsonSerializer.Deserialize<JobResult>(responseJson, JsonSerializerOptions); }
                    catch { return new ApiResult { Success = false, Message = responseJson }; }

                    // The failure results below set only Message on this instance and are returned
                    // as they are.
                    ApiResult apiResult = new();

                    if (responseModel == null || !responseModel.IsSuccesful)
                    {
                        Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                        apiResult.Message = "Error while uploading exchange data";
                        OnRequestError?.Invoke(XLoadClient, apiResult);
                        return apiResult;
                    }

                    // The job id from the upload response drives both the polling and the
                    // detailed-job request.
                    var jobId = responseModel.Result.JobId;

                    // Polls every 2 seconds: only "Finished" leaves the loop and only "Failed"
                    // returns; any other status, or a null model from a "null" body, polls again,
                    // and this method sets no limit on the number of polls. Example: a job
                    // reported Finished on the fourth poll costs three 2-second delays, about 6
                    // seconds plus request time.
                    while (true)
                    {
                        // Same path as XLOAD_URL_JOB_DATA formatted with the job id; a poll body
                        // that is not valid JSON throws out of the method.
                        var basicJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job");
                        var basicJobData = await basicJobMessage.Content.ReadAsStringAsync();
                        var basicJob = JsonSerializer.Deserialize<JobResponseBasic>(basicJobData, JsonSerializerOptions);

                        if (basicJob?.JobStatus == "Finished")
                        {
                            break;
                        }
                        else if (basicJob?.JobStatus == "Failed")
                        {
                            // Logs the status code of the original upload response, not of this
                            // poll.
                            Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                            apiResult.Message = "Error while uploading exchange data (job failed)";
                            OnRequestError?.Invoke(XLoadClient, apiResult);
                            return apiResult;
                        }

                        await Task.Delay(2000);
                    }

                    // The jobResponseFormat=1 form is read as JobResponseSpecific, whose items
                    // carry the created study ids.
                    var detailedJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job?jobResponseFormat=1");
                    var detailedJobData = await detailedJobMessage.Content.ReadAsStringAsync();
                    var detailedJob = JsonSerializer.Deserialize<JobResponseSpecific>(detailedJobData, JsonSerializerOptions);

                    var studyIds = new List<string>();
                    // Items with a null value or null Id are skipped, and the ids keep the order
                    // in which JobItems enumerates them.
                    if (detailedJob?.JobItems != null)
                    {
                        foreach (var item in detailedJob.JobItems)
                        {
                            var value = item.Value;
                            if (value?.Id != null) studyIds.Add(value.Id);
                        }
                    }

                    // A finished job without usable ids ends here without logging or raising
                    // OnRequestError.
                    if (studyIds.Count == 0)
                    {
                        return new ApiResult { Success = false, Message = "No study ids returned by job." };
                    }

                    // A null destination sequence becomes an empty list, and each Guid is sent in
                    // its default hyphenated text form.
                    var sendData = new CloudExchangeSendData
                    {
                        StudyFileIds = studyIds,
                        DestinationIds = exchangeDestinationIds?.Select(g => g.ToString()).ToList() ?? new List<string>(),
                        IgnoreEmail = true
                    };

                    var json = JsonSerializer.Serialize(sendData);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        using (var sendRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_DESTINATION_SENDING))
                        {
                            sendRequest.Content = content;
                            // The send step uses the "light-client-app-exchange" source value,
                            // unlike the upload step.
                            sendRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app-exchange");

                            var response = await XLoadClient.SendAsync(sendRequest);
                            var cloudResponseJson = await response.Content.ReadAsStringAsync();
                            // Unlike the first response, this parse is not guarded, so a non-JSON
                            // body throws to the caller.
                            var cloudResponseModel = JsonSerializer.Deserialize<JobResult>(cloudResponseJson, JsonSerializerOptions);

                            if (cloudResponseModel == null || !cloudResponseModel.IsSuccesful)
                            {
                                Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {response.StatusCode}");
                                apiResult.Message = "Error while sending exchange data";
                                OnRequestError?.Invoke(XLoadClient, apiResult);
                                return apiResult;
                            }

                            return new ApiResult { Success = true, Message = "Exchange sent successfully (batch)" };
                        }
                    }
                }
            }
            finally
            {
                // Runs on every return and on exceptions, closing all file streams opened for the
                // upload.
                openedStreams.ForEach(s => s.Dispose());
            }
        }

        /// <summary>
        /// Follows the same upload, poll and id-collection steps as UploadExchangeStudiesBatch, but
        /// the final request goes to the invite-send path and addresses an email instead of
        /// destinations.
        /// </summary>
        public static async Task<ApiResult> UploadExchangeInviteStudiesBatch(IEnumerable<FileInfo> files, string email, bool patientExists)
        {
            var openedStreams = new List<Stream>();
            try
            {
                using var requestContent = new MultipartFormDataContent();

                foreach (var file in files)
                {
                    var fs = file.OpenRead();
                    openedStreams.Add(fs);

                    var streamContent = new StreamContent(fs);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase)
                        ? file.Name
                        : file.Name + ".dcm";

                    requestContent.Add(streamContent, "file", fileName);
                }

                var batchData = new { doChecksAndCorrections = true };
                var jsonData = JsonSerializer.Serialize(batchData);
                var jsonContent = new StringContent(jsonData, Encoding.UTF8, "application/json");
                requestContent.Add(jsonContent, "data");

                // Uploads to the same CloudExchange path as the destination batch; only the final
                // send step differs.
                using (var uploadRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_DESTINATION_UPLOADING))
                {
                    uploadRequest.Content = requestContent;
                    uploadRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app");

                    var responseMessage = await XLoadClient.SendAsync(uploadRequest);
                    var responseJson = await responseMessage.Content.ReadAsStringAsync();
                    JobResult responseModel;
                    try { responseModel = JsonSerializer.Deserialize<JobResult>(responseJson, JsonSerializerOptions); }
                    catch { return new ApiResult { Success = false, Message = responseJson }; }

                    ApiResult apiResult = new();

                    if (responseModel == null || !responseModel.IsSuccesful)
                    {
                        Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                        apiResult.Message = "Error while uploading exchange data";
                        OnRequestError?.Invoke(XLoadClient, apiResult);
                        return apiResult;
                    }

                    // The job is polled and its ids collected exactly as in
                    // UploadExchangeStudiesBatch, including the 2-second interval and the lack of
                    // a poll limit.
                    var jobId = responseModel.Result.JobId;

                    while (true)
                    {
                        var basicJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job");
                        var basicJobData = await basicJobMessage.Content.ReadAsStringAsync();
                        var basicJob = JsonSerializer.Deserialize<JobResponseBasic>(basicJobData, JsonSerializerOptions);

                        if (basicJob?.JobStatus == "Finished")
                        {
                            break;
                        }
                        else if (basicJob?.JobStatus == "Failed")
                        {
                            Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                            apiResult.Message = "Error while uploading exchange data (job failed)";
                            OnRequestError?.Invoke(XLoadClient, apiResult);
                            return apiResult;
                        }

                        await Task.Delay(2000);
                    }

                    var detailedJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job?jobResponseFormat=1");
                    var detailedJobData = await detailedJobMessage.Content.ReadAsStringAsync();
                    var detailedJob = JsonSerializer.Deserialize<JobResponseSpecific>(detailedJobData, JsonSerializerOptions);

                    var studyIds = new List<string>();
                    if (detailedJob?.JobItems != null)
                    {
                        foreach (var item in detailedJob.JobItems)
                        {
                            var value = item.Value;
                            if (value?.Id != null) studyIds.Add(value.Id);
                        }
                    }

                    // No ids means no invite is sent and the method reports failure.
                    if (studyIds.Count == 0)
                    {
                        return new ApiResult { Success = false, Message = "No study ids returned by job." };
                    }

                    // IsExchangeUser is the inverse of patientExists: a caller passing true sends
                    // false, and passing false sends true.
                    var sendData = new CloudExchangeInviteSendData
                    {
                        StudyFileIds = studyIds,
                        Email = email,
                        IsExchangeUser = !patientExists
                    };

                    var json = JsonSerializer.Serialize(sendData);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        // Invite-send path; a non-JSON body from it throws to the caller, as in
                        // the destination batch.
                        using (var sendRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_INVITE_SENDING))
                        {
                            sendRequest.Content = content;
                            sendRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app-exchange");

                            var response = await XLoadClient.SendAsync(sendRequest);
                            var cloudResponseJson = await response.Content.ReadAsStringAsync();
                            var cloudResponseModel = JsonSerializer.Deserialize<JobResult>(cloudResponseJson, JsonSerializerOptions);

                            if (cloudResponseModel == null || !cloudResponseModel.IsSuccesful)
                            {
                                Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {response.StatusCode}");
                                apiResult.Message = "Error while sending exchange data";
                                OnRequestError?.Invoke(XLoadClient, apiResult);
                                return apiResult;
                            }

                            return new ApiResult { Success = true, Message = "Exchange sent successfully (batch)" };
                        }
                    }
                }
            }
            finally
            {
                openedStreams.ForEach(s => s.Dispose());
            }
        }

        /// <summary>
        /// Same upload, poll and id-collection steps as the other exchange batches, ending in a
        /// post to the patient-send path with the study ids and the email.
        /// </summary>
        public static async Task<ApiResult> UploadExchangePatientStudiesBatch(IEnumerable<FileInfo> files, string email)
        {
            var openedStreams = new List<Stream>();
            try
            {
                using var requestContent = new MultipartFormDataContent();

                foreach (var file in files)
                {
                    var fs = file.OpenRead();
                    openedStreams.Add(fs);

                    var streamContent = new StreamContent(fs);
                    streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                    var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase)
                        ? file.Name
                        : file.Name + ".dcm";

                    requestContent.Add(streamContent, "file", fileName);
                }

                var batchData = new { doChecksAndCorrections = true };
                var jsonData = JsonSerializer.Serialize(batchData);
                var jsonContent = new StringContent(jsonData, Encoding.UTF8, "application/json");
                requestContent.Add(jsonContent, "data");

                // Uploads to the same CloudExchange path as the other two batch methods.
                using (var uploadRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_DESTINATION_UPLOADING))
                {
                    uploadRequest.Content = requestContent;
                    uploadRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app");

                    var responseMessage = await XLoadClient.SendAsync(uploadRequest);
                    var responseJson = await responseMessage.Content.ReadAsStringAsync();
                    JobResult responseModel;
                    try { responseModel = JsonSerializer.Deserialize<JobResult>(responseJson, JsonSerializerOptions); }
                    catch { return new ApiResult { Success = false, Message = responseJson }; }

                    ApiResult apiResult = new();

                    if (responseModel == null || !responseModel.IsSuccesful)
                    {
                        Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                        apiResult.Message = "Error while uploading exchange data";
                        OnRequestError?.Invoke(XLoadClient, apiResult);
                        return apiResult;
                    }

                    // Job polling and id collection match UploadExchangeStudiesBatch step for
                    // step.
                    var jobId = responseModel.Result.JobId;

                    while (true)
                    {
                        var basicJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job");
                        var basicJobData = await basicJobMessage.Content.ReadAsStringAsync();
                        var basicJob = JsonSerializer.Deserialize<JobResponseBasic>(basicJobData, JsonSerializerOptions);

                        if (basicJob?.JobStatus == "Finished")
                        {
                            break;
                        }
                        else if (basicJob?.JobStatus == "Failed")
                        {
                            Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {responseMessage.StatusCode}");
                            apiResult.Message = "Error while uploading exchange data (job failed)";
                            OnRequestError?.Invoke(XLoadClient, apiResult);
                            return apiResult;
                        }

                        await Task.Delay(2000);
                    }

                    var detailedJobMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job?jobResponseFormat=1");
                    var detailedJobData = await detailedJobMessage.Content.ReadAsStringAsync();
                    var detailedJob = JsonSerializer.Deserialize<JobResponseSpecific>(detailedJobData, JsonSerializerOptions);

                    var studyIds = new List<string>();
                    if (detailedJob?.JobItems != null)
                    {
                        foreach (var item in detailedJob.JobItems)
                        {
                            var value = item.Value;
                            if (value?.Id != null) studyIds.Add(value.Id);
                        }
                    }

                    if (studyIds.Count == 0)
                    {
                        return new ApiResult { Success = false, Message = "No study ids returned by job." };
                    }

                    // Reuses the invite payload type but sets only StudyFileIds and Email, so
                    // IsExchangeUser keeps the type's default value.
                    var sendData = new CloudExchangeInviteSendData
                    {
                        StudyFileIds = studyIds,
                        Email = email
                    };

                    var json = JsonSerializer.Serialize(sendData);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    {
                        // Patient-send path; the success or failure of this call decides the
                        // method's result.
                        using (var sendRequest = new HttpRequestMessage(HttpMethod.Post, XLOAD_URL_EXCHANGE_PATIENT_SENDING))
                        {
                            sendRequest.Content = content;
                            sendRequest.Headers.TryAddWithoutValidation("X-Request-Source", "light-client-app-exchange");

                            var response = await XLoadClient.SendAsync(sendRequest);
                            var cloudResponseJson = await response.Content.ReadAsStringAsync();
                            var cloudResponseModel = JsonSerializer.Deserialize<JobResult>(cloudResponseJson, JsonSerializerOptions);

                            if (cloudResponseModel == null || !cloudResponseModel.IsSuccesful)
                            {
                                Log.WriteLineWithDate($"ApiService.UploadExchangeStudiesBatch {response.StatusCode}");
                                apiResult.Message = "Error while sending exchange data";
                                OnRequestError?.Invoke(XLoadClient, apiResult);
                                return apiResult;
                            }

                            return new ApiResult { Success = true, Message = "Exchange sent successfully (batch)" };
                        }
                    }
                }
            }
            finally
            {
                openedStreams.ForEach(s => s.Dispose());
            }
        }

        /// <summary>
        /// Uploads one file to the portal with no data part and no source header; the response is
        /// read as ApiUploadedStudy[], the same element type that LoadStudiesForView posts back.
        /// </summary>
        public static async Task<ApiResult> UploadStudyForView(FileInfo file, string salt)
        {
            using (var fileStream = file.OpenRead())
            using (var streamContent = new StreamContent(fileStream))
            using (var requestContent = new MultipartFormDataContent())
            {
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var fileName = file.Extension.Equals(".dcm", StringComparison.OrdinalIgnoreCase) ? file.Name : file.Name + ".dcm";
                requestContent.Add(streamContent, "file", fileName);

                // The salt argument fills the single {0} slot of the path.
                var responseMessage = await HttpClient.PostAsync(string.Format(API_URL_PROVIDER_UPLOADING_FOR_VIEW, salt), requestContent);
                var responseJson = await responseMessage.Content.ReadAsStringAsync();

                // Like the other portal calls, a body that is not valid JSON throws out of the
                // method instead of producing a failed result.
                var responseModel = JsonSerializer.Deserialize<BaseResponseModel<ApiUploadedStudy[]>>(responseJson, JsonSerializerOptions);
                ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

                if (!apiResult.Success)
                {
                    Log.WriteLineWithDate($"ApiService.UploadStudyForView {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                    OnRequestError?.Invoke(HttpClient, apiResult);
                }

                return apiResult;
            }
        }
        /// <summary>
        /// Serializes the given studies as a JSON array and posts them to the portal view-load
        /// endpoint.
        /// </summary>
        public static async Task<ApiResult> LoadStudiesForView(IEnumerable<ApiUploadedStudy> studiesToView)
        {
            var contentJson = JsonSerializer.Serialize(studiesToView);
            using var requestContent = new StringContent(contentJson, Encoding.UTF8, "application/json");

            var responseMessage = await HttpClient.PostAsync(API_URL_VIEW_UPLOADED_STUDY, requestContent);
            var responseJson = await responseMessage.Content.ReadAsStringAsync();

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<object>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.LoadStudiesForView {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(HttpClient, apiResult);
            }

            return apiResult;
        }
        /// <summary>
        /// Posts one report file to the portal for a patient id and an optional study date.
        /// </summary>
        public static async Task<ApiResult> UploadStudyPdfReport(FileInfo file, string patientId, DateTime? studyDate)
        {
            using (var fileStream = file.OpenRead())
            using (var streamContent = new StreamContent(fileStream))
            using (var requestContent = new MultipartFormDataContent())
            {
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The file name is passed already wrapped in double quotes, and no ".dcm" is
                // appended, unlike the DICOM uploads.
                requestContent.Add(streamContent, "file", $"\"{file.Name}\"");

                // Example: patient id "P1" and a null date give "...patientStudyId=P1&studyDate=",
                // because string.Format writes null as empty text.
                string endpoint = string.Format(API_URL_PROVIDER_PDF_REPORT_UPLOADING, patientId, studyDate);

                var responseMessage = await HttpClient.PostAsync(endpoint, requestContent);
                var responseJson = await responseMessage.Content.ReadAsStringAsync();

                var responseModel = JsonSerializer.Deserialize<BaseResponseModel<StudyPdfReportUploadResponse>>(responseJson, JsonSerializerOptions);
                ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

                // This method raises the event on failure but writes no log line.
                if (!apiResult.Success)
                {
                    OnRequestError?.Invoke(HttpClient, apiResult);
                }

                return apiResult;
            }
        }

        /// <summary>
        /// Reads the current doctor's light-client settings and caches them in LightClientSettings
        /// on success.
        /// </summary>
        public static async Task<ApiResult> RefreshDoctorLightClientSettings()
        {
            var responseMessage = await HttpClient.GetAsync(API_URL_DOCTOR_LIGHT_CLIENT_SETTINGS);
            var responseJson = await responseMessage.Content.ReadAsStringAsync();

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<DoctorLightClientSetting>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.RefreshDoctorLightClientSettings {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(HttpClient, apiResult);
            }
            else
            {
                LightClientSettings = responseModel.Data;
            }

            return apiResult;
        }

        /// <summary>
        /// Guards the whole request, so any exception becomes StatusCode 0 with the exception
        /// message and no event is raised.
        /// </summary>
        public static async Task<ApiResult> GetApplicationSettingsAsync()
        {
            try
            {
                var responseMessage = await HttpClient.GetAsync(API_URL_APPLICATION_SETTINGS);
                var responseJson = await responseMessage.Content.ReadAsStringAsync();

                ApplicationSettingResponse settings = null;

                // The body is parsed only for a 2xx status, so error bodies are never handed to
                // the deserializer.
                if (responseMessage.IsSuccessStatusCode)
                {
                    settings = JsonSerializer.Deserialize<ApplicationSettingResponse>(responseJson, JsonSerializerOptions);
                }

                // A 2xx whose body deserializes to null (for example the literal "null") fails
                // with a null message.
                var result = new ApiResult
                {
                    Success = responseMessage.IsSuccessStatusCode && settings != null,
                    Message = responseMessage.IsSuccessStatusCode ? null : $"Application settings request failed: {(int)responseMessage.StatusCode} {responseMessage.ReasonPhrase}",
                    StatusCode = (int)responseMessage.StatusCode,
                    Data = settings
                };

                if (!result.Success)
                {
                    Log.WriteLineWithDate("ApiService.GetApplicationSettingsAsync: " + result.Message + "; Response: " + responseJson);
                }

                return result;
            }
            catch (Exception exception)
            {
                Log.WriteLineWithDate($"ApiService.GetApplicationSettingsAsync failed: {exception}");

                return new ApiResult
                {
                    Success = false,
                    Message = exception.Message,
                    StatusCode = 0
                };
            }
        }

        /// <summary>
        /// Clears first and adds UserStorage back, so while the request is pending, and after a
        /// failed refresh, the dictionary holds only UserStorage.
        /// </summary>
        public static async Task<ApiResult> RefreshExchangeGroups()
        {
            ExchangeGroups.Clear();
            ExchangeGroups.Add(UserStorage.Id, UserStorage);

            var responseMessage = await HttpClient.GetAsync(API_URL_EXCHANGE_GROUPS_LIST);
            var responseJson = await responseMessage.Content.ReadAsStringAsync();

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<List<ExchangeGroup>>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.RefreshUploadDestinations {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(HttpClient, apiResult);
            }
            else
            {
                // Indexer assignment means a repeated Id in the response keeps the last group
                // instead of throwing.
                foreach (var group in responseModel.Data)
                {
                    ExchangeGroups[group.Id] = group;
                }
            }

            return apiResult;
        }

        /// <summary>
        /// Clears before requesting, so Destinations stays empty while the call is pending and
        /// after a failure.
        /// </summary>
        public static async Task<ApiResult> RefreshDestinations()
        {
            Destinations.Clear();

            var responseMessage = await HttpClient.GetAsync(API_URL_EXCHANGE_DESTINATIONS_LIST);
            var responseJson = await responseMessage.Content.ReadAsStringAsync();

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<List<Destination>>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.RefreshDestinations {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(HttpClient, apiResult);
            }
            else
            {
                // Duplicate Ids overwrite, so the last destination with a given Id is kept.
                foreach (var destination in responseModel.Data)
                {
                    Destinations[destination.Id] = destination;
                }
            }

            return apiResult;
        }

        /// <summary>
        /// Lists studies available for download, one page at a time, with 30 per page unless the
        /// caller says otherwise.
        /// </summary>
        public static async Task<ApiPagedResult<StudyInfo>> GetStudiesToDownloadAsync(int page, int perPage = 30, CancellationToken cToken = default)
        {
            string endpoint = string.Format(API_URL_DOWNLOAD_STUDY_INFO, page, perPage);

            var responseMessage = await HttpClient.GetAsync(endpoint, cToken);

            //check if the current token has expired to refresh right away.
            if (await CheckNTryToFixAuthAsync(responseMessage))
            {
                // Repeats the request exactly once, and only when the first answer was 401 and
                // signing in again with the stored credentials succeeded; a second 401 goes
                // through the normal failure path.
                responseMessage = await HttpClient.GetAsync(endpoint, cToken);
            }

            // Cancellation applies to the requests and to reading the body, but not to the sign-in
            // in between.
            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<Paged<StudyInfo>>>(responseJson, JsonSerializerOptions);
            ApiPagedResult<StudyInfo> apiResult = ApiPagedResult<StudyInfo>.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                OnRequestError?.Invoke(HttpClient, apiResult);
            }

            return apiResult;
        }
        /// <summary>
        /// Whatever filter.ToQueryString returns is appended to the chunks path as is, with no
        /// separator added here.
        /// </summary>
        public static async Task<ApiPagedResult<StudyChunk>> GetStudyChunksToDownloadAsync(StudyChunkFilter filter, CancellationToken cToken = default)
        {
            string endpoint = API_URL_DOWNLOAD_STUDY_CHUNKS + filter.ToQueryString();

            var responseMessage = await HttpClient.GetAsync(endpoint, cToken);

            //check if the current token has expired to refresh right away.
            if (await CheckNTryToFixAuthAsync(responseMessage))
            {
                // Same single retry after a successful sign-in as in GetStudiesToDownloadAsync.
                responseMessage = await HttpClient.GetAsync(endpoint, cToken);
            }

            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<Paged<StudyChunk>>>(responseJson, JsonSerializerOptions);
            ApiPagedResult<StudyChunk> apiResult = ApiPagedResult<StudyChunk>.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                OnRequestError?.Invoke(HttpClient, apiResult);
            }

            return apiResult;
        }
        /// <summary>
        /// Reads one chunk by id; the 401 retry works as in the listing methods.
        /// </summary>
        public static async Task<ApiResult> GetStudyChunkToDownloadAsync(Guid id, CancellationToken cToken = default)
        {
            string endpoint = string.Format(API_URL_DOWNLOAD_STUDY_CHUNK, id);

            var responseMessage = await HttpClient.GetAsync(endpoint, cToken);

            //check if the current token has expired to refresh right away.
            if (await CheckNTryToFixAuthAsync(responseMessage))
            {
                responseMessage = await HttpClient.GetAsync(endpoint, cToken);
            }

            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<StudyChunk>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                OnRequestError?.Invoke(HttpClient, apiResult);
            }

            return apiResult;
        }
        /// <summary>
        /// Sends a PACS-style query as one portal request for the first page of up to 100 studies,
        /// then removes results that do not match the DICOM wildcards locally. Only those first 100
        /// server results are examined, so the filtered list can be shorter.
        /// </summary>
        public static async Task<ApiPagedResult<StudyInfo>> GetStudiesForPacs(DicomFindQueryModel searchModel, CancellationToken cToken = default)
        {
            // ParseQueryString on an empty string yields a collection whose ToString URL-encodes
            // each name and value.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["pageNumber"] = "1";
            query["pageSize"] = "100";

            AddPacsSearchTerm(query, "patientName", searchModel.PatientName);
            AddPacsSearchTerm(query, "patientId", searchModel.PatientID);
            AddPacsSearchTerm(query, "studyId", searchModel.StudyID);
            AddPacsSearchTerm(query, "studyDescription", searchModel.StudyDescription);
            AddPacsSearchTerm(query, "accessionNumber", searchModel.AccessionNumber);

            // A modality containing a wildcard is not sent at all and is checked only by the local
            // filter.
            if (!string.IsNullOrEmpty(searchModel.Modality) && !HasDicomWildcard(searchModel.Modality))
                query["modality"] = searchModel.Modality;

            if (!string.IsNullOrEmpty(searchModel.StudyDate))
            {
                // A DICOM range "yyyyMMdd-yyyyMMdd" becomes fromDate and toDate (an open end sets
                // neither); a single date sets only fromDate. Both are rewritten as MM-dd-yyyy. Any
                // part not in yyyyMMdd form makes ParseExact throw FormatException to the caller.
                if (searchModel.StudyDate.Contains('-'))
                {
                    var parts = searchModel.StudyDate.Split('-');
                    // Example: "-X" leaves parts[0] empty, so only toDate is set, while "X-" sets
                    // only fromDate.
                    if (parts[0].Length > 0)
                    {
                        var start = DateTime.ParseExact(parts[0], "yyyyMMdd", null).ToString("MM-dd-yyyy");
                        query["fromDate"] = start;
                    }
                    if (parts[1].Length > 0)
                    {
                        var end = DateTime.ParseExact(parts[1], "yyyyMMdd", null).ToString("MM-dd-yyyy");
                        query["toDate"] = end;
                    }
                }
                else
                {
                    query["fromDate"] = DateTime.ParseExact(searchModel.StudyDate.TrimEnd('-'), "yyyyMMdd", null).ToString("MM-dd-yyyy");
                }
            }

            // The study instance UID is sent as given, without wildcard handling or local
            // matching.
            if (!string.IsNullOrEmpty(searchModel.StudyInstanceUID))
                query["studyInstanceUid"] = searchModel.StudyInstanceUID;

            string url = string.Format(API_URL_GET_STUDIES_FOR_PACS, query);

            var responseMessage = await HttpClient.GetAsync(url, cToken);
            
            //check if the current token has expired to refresh right away.
            if (await CheckNTryToFixAuthAsync(responseMessage))
            {
                // One retry after a successful sign-in, as in the other download GETs.
                responseMessage = await HttpClient.GetAsync(url, cToken);
            }

            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<Paged<StudyInfo>>>(responseJson, JsonSerializerOptions);
            ApiPagedResult<StudyInfo> apiResult = ApiPagedResult<StudyInfo>.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            // Filtering runs only on a successful result with items; a failure raises the event
            // and returns the server's answer unchanged.
            if (!apiResult.Success)
            {
                OnRequestError?.Invoke(HttpClient, apiResult);
            }
            else if (apiResult.Items != null)
            {
                // Replaces Items with the locally matched subset, so its count can drop below what
                // the server returned.
                apiResult.Items = apiResult.Items
                    .Where(s => MatchesPacsWildcards(s, searchModel))
                    .ToList();
            }

            return apiResult;
        }

        /// <summary>
        /// A null value counts as having no wildcard.
        /// </summary>
        private static bool HasDicomWildcard(string value) => value != null && value.IndexOfAny(['*', '?']) >= 0;

        private static void AddPacsSearchTerm(NameValueCollection query, string name, string value)
        {
            // Null or empty values add no server term, so that field is neither searched nor
            // narrowed.
            if (string.IsNullOrEmpty(value)) return;

            // PACS studies API does not support URI-escaped DICOM wildcards.
            // Search by the longest literal fragment and verify wildcards locally.
            var literal = value
                .Split(['*', '?'], StringSplitOptions.RemoveEmptyEntries)
                .OrderByDescending(part => part.Length)
                .FirstOrDefault();

            // Example: "AB*CD" splits into "AB" and "CD", and the stable descending sort keeps
            // "AB" on the tie; "SM*ITH" sends "ITH"; a value of only "*" leaves no literal, so
            // nothing is sent and the local check alone decides.
            if (!string.IsNullOrEmpty(literal))
                query[name] = literal;
        }

        /// <summary>
        /// A study must pass all six fields; a field whose pattern has no wildcard always passes
        /// here because the server already filtered it or it was not sent.
        /// </summary>
        private static bool MatchesPacsWildcards(StudyInfo study, DicomFindQueryModel searchModel)
            => MatchesIfWildcard(study.PatientName, searchModel.PatientName)
                && MatchesIfWildcard(study.PatientId, searchModel.PatientID)
                && MatchesIfWildcard(study.StudyId, searchModel.StudyID)
                && MatchesIfWildcard(study.StudyDescription, searchModel.StudyDescription)
                && MatchesIfWildcard(study.AccesssionNumber, searchModel.AccessionNumber)
                && MatchesIfWildcard(study.Modality, searchModel.Modality);

        /// <summary>
        /// Patterns without '*' or '?' skip local matching entirely, leaving that field to the
        /// server search.
        /// </summary>
        private static bool MatchesIfWildcard(string value, string pattern)
            => !HasDicomWildcard(pattern) || DicomFindQueryModel.MatchesDicomPattern(value, pattern);

        /// <summary>
        /// Starts an XLoad PACS download job for one study by posting a JSON array holding that
        /// single id, for example ["abc"].
        /// </summary>
        public static async Task<ApiResult> RequestDownloadJob(string studyId, CancellationToken cToken = default)
        {
            var contentJson = JsonSerializer.Serialize(new List<string>() { studyId });
            using var requestContent = new StringContent(contentJson, Encoding.UTF8, "application/json");

            var responseMessage = await XLoadClient.PostAsync(XLOAD_URL_DOWNLOAD_JOB, requestContent, cToken);
            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<JobResult>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.RequestDownloadJob {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                // A 401 also clears UserInfo, but unlike the portal download GETs this method does
                // not sign in again or retry.
                OnRequestError?.Invoke(XLoadClient, apiResult);
                // Only a failed authorization signs the user out.
                if (apiResult.StatusCode == 401)
                    UserInfo = null;
            }

            // Data is replaced by the whole body read as JobResultMessage, on failure as well as
            // on success, so callers can read the job details either way.
            apiResult.Data = JsonSerializer.Deserialize<JobResultMessage>(responseJson, JsonSerializerOptions);

            return apiResult;
        }

        /// <summary>
        /// Reads a job in the jobResponseFormat=2 form; Data is overwritten with the whole body
        /// parsed as JobResponseSpecific, whatever the success flag says.
        /// </summary>
        public static async Task<ApiResult> CheckDownloadJobStatus(string jobId, CancellationToken cToken = default)
        {
            var responseMessage = await XLoadClient.GetAsync($"api/jobs/{jobId}/job?jobResponseFormat=2", cToken);
            var responseJson = await responseMessage.Content.ReadAsStringAsync(cToken);

            var responseModel = JsonSerializer.Deserialize<BaseResponseModel<JobResponseSpecific>>(responseJson, JsonSerializerOptions);
            ApiResult apiResult = ApiResult.FromBaseResponseModel(responseModel, (int)responseMessage.StatusCode);

            if (!apiResult.Success)
            {
                Log.WriteLineWithDate($"ApiService.CheckDownloadJobStatus {responseMessage.StatusCode}: {responseModel.Code}:{responseModel.Message}");

                OnRequestError?.Invoke(XLoadClient, apiResult);
            }

            apiResult.Data = JsonSerializer.Deserialize<JobResponseSpecific>(responseJson, JsonSerializerOptions);

            return apiResult;
        }

        /// <summary>
        /// Streams the archive for a download token into destinationPath; a non-2xx status returns
        /// failure with that status, and any exception returns StatusCode 500 with the exception
        /// message, neither raising OnRequestError.
        /// </summary>
        public static async Task<ApiResult> DownloadStudyZip(string downloadToken, string destinationPath, IProgress<long> progress = null)
        {
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is copied
                // from the network stream instead of being buffered in memory first.
                using var response = await XLoadClient.GetAsync(XLOAD_URL_DOWNLOAD_FILE + downloadToken, HttpCompletionOption.ResponseHeadersRead);

                if (!response.IsSuccessStatusCode)
                {
                    return new ApiResult
                    {
                        Success = false,
                        Message = $"Download failed with status: {response.StatusCode}",
                        StatusCode = (int)response.StatusCode,
                        Data = null
                    };
                }

                using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create overwrites an existing file, and FileShare.None blocks other
                // opens until the copy ends.
                using var fileStream = new FileStream(destinationPath,
                    FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                long totalBytesRead = 0;

                int bytesRead;
                // Reads can return fewer bytes than the buffer holds, and the loop ends when a
                // read returns 0.
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalBytesRead += bytesRead;

                    // Report progress
                    progress?.Report(totalBytesRead);
                }

                // Data holds an anonymous object with the byte count and the file path.
                return new ApiResult
                {
                    Success = true,
                    Message = "Download completed successfully",
                    StatusCode = (int)HttpStatusCode.OK,
                    Data = new { BytesDownloaded = totalBytesRead, FilePath = destinationPath }
                };
            }
            catch (Exception ex)
            {
                return new ApiResult
                {
                    Success = false,
                    Message = ex.Message,
                    StatusCode = 500,
                    Data = null
                };
            }
        }

        /// <summary>
        /// Returns true only when the response was 401 and a fresh sign-in succeeded; every other
        /// status returns false without any request.
        /// </summary>
        private static async Task<bool> CheckNTryToFixAuthAsync(HttpResponseMessage responseMessage)
        {
            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                return await RefreshTokenAsync();
            }
            else return false;
        }

        /// <summary>
        /// Signs in again with the username and password kept in application settings by calling
        /// UpdateToken, so a failure also clears UserInfo and raises OnRequestError; callers use
        /// the returned flag to decide whether to repeat a request.
        /// </summary>
        public static async Task<bool> RefreshTokenAsync()
        {
            var password = Settings.Default.GetApiPassword();
            string username = Settings.Default.ApiUsername;

            var refreshResult = await UpdateToken(username, password);
            return refreshResult.Success;
        }
    }
}
