namespace Models.Dto
{
    /// <summary>
    /// The JSON answer of an action called from the page's script: the one value it returns
    /// (whether the request succeeded, a count of minutes …).
    /// </summary>
    public class AjaxResult<T>
    {
        public AjaxResult(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}
