/*
 * Optional paging, filter and sort inputs that CallSPAsync turns into stored-procedure parameters.
 */
namespace RalneRex.Src.Patterns.Uow.DTOs;

public class BaseSPRequestDto
{
    public int? Skip { get; set; }
    public int? Take { get; set; }
    public string? Where { get; set; }
    public string? Order { get; set; }
}
