/*
 * Contract for one crossing: its position, raw and scaled value, code, dimension members,
 * writeability, a settable NewValue and a write that returns a status.
 */
namespace PririTor
{
    public interface _Crossing
    {
        int Length { get; }
        int Row { get; }
        int Column { get; }
        int RowRelative { get; }
        int ColumnRelative { get; }
        double Value { get; }
        double ScaledValue { get; }
        string Code { get; }
        bool Writeable { get; }
        FMAddIn.fmWriteBackReturn Write(double value);
        double NewValue { get; set; }
        string[,] DimensionMembers { get; }
        string GetMemberCode(string item);
        FMMember GetMember(string item);
    }
}
