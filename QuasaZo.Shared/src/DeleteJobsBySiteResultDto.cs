/*
 * Result shape holding only the number of jobs deleted.
 */
namespace QuasaZo.Shared;

public sealed class DeleteJobsBySiteResultDto
{
    public int DeletedCount { get; set; }
}
