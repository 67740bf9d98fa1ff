/*
 * Generic API envelope holding a success flag, optional message, typed payload and HTTP status
 * code.
 */
namespace LorsaNo.Models.Api
{
    public sealed class ServiceResponse<T>
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public T? Data { get; set; }
        public int StatusCode { get; set; }
    }
}
