/*
 * Turns the Portal's wrapped answers into one result type that keeps the HTTP status next to the
 * wrapper's message and payload. The paged variant also unpacks a Paged list into Items and Total.
 */
using System.Collections.Generic;
using TelemedicineDicomListener.Models;

namespace TelemedicineDicomListener.Services.Models
{
    /// <summary>
    /// The wrapper the Portal puts around most answers: {"code":..,"message":"..","data":..}.
    /// </summary>
    public class BaseResponseModel<T>
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public T Data { get; set; }
    }

    /// <summary>
    /// Success follows the HTTP status (2xx), as ParseResponse does; the wrapper supplies Message and Data.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }

        public int StatusCode { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }

        /// <summary>
        /// A plain cast, so it throws InvalidCastException when Data holds another type, and
        /// NullReferenceException when Data is null and T is a non-nullable value type.
        /// </summary>
        public T GetData<T>() => (T)Data;

        /// <summary>
        /// The wrapper's Code is ignored. A null model still gives a result with null Message and
        /// Data; for example, 204 with no body gives Success true, and 404 gives false.
        /// </summary>
        public static ApiResult FromBaseResponseModel<T>(BaseResponseModel<T> model, int statusCode) => new ApiResult
        {
            Success = 200 <= statusCode && statusCode <= 299,
            StatusCode = statusCode,
            Message = model?.Message,
            Data = model == null ? null : model.Data,
        };
    }

    public class ApiPagedResult<T> : ApiResult
    {
        public List<T> Items { get; set; }

        public long Total { get; set; }

        /// <summary>
        /// Items is never null: a missing model or Data gives an empty list and Total 0.
        /// </summary>
        public static ApiPagedResult<T> FromBaseResponseModel(BaseResponseModel<Paged<T>> model, int statusCode) => new ApiPagedResult<T>
        {
            Success = 200 <= statusCode && statusCode <= 299,
            StatusCode = statusCode,
            Message = model?.Message,
            Data = model?.Data,
            Items = model?.Data?.Items ?? new List<T>(),
            Total = model?.Data?.Total ?? 0,
        };
    }
}
