namespace LorsaBex.Hub;

// Staff DTOs

public sealed record StaffResponse(
    int TotalActive,
    decimal TotalMonthlyPayroll,
    List<StaffBusinessDto> Businesses);
