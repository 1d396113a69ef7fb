/*
 * Declares creation and update timestamps in UTC, each paired with a nullable author string.
 */
namespace dalrimex.MyDalrimex.Persistence;

public interface IHistorisable
{
    public DateTime CreatedUTC { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime UpdatedUTC { get; set; }
    public string? UpdatedBy { get; set; }
}
