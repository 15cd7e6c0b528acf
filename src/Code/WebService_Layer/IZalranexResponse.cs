namespace ElveRel.Code.WebService_Layer
{
    /// <summary>
    /// Marks the replies of the file service, so they can be told apart from the metadata models.
    /// </summary>
    public interface IZalranexResponse
    {
    }
}
