/*
 * Adds a payload; Fail is redeclared with new so it returns the typed result, with Data left at
 * default.
 */
namespace Models.Dto
{
    public class ServiceResult<T> : ServiceResult
    {
        public T? Data { get; set; }

        public static ServiceResult<T> Ok(T data) =>
            new() { Success = true, Data = data };

        public static new ServiceResult<T> Fail(string error) =>
            new() { Success = false, Error = error };
    }
}
