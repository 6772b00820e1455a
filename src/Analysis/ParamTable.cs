/*
 * Holds the chassis type that uploads send; it stays 0 until SetChassisType runs.
 */
namespace Torritix.DataVault.Analysis;

/// <summary>Request parameters that uploads carry.</summary>
public static class ParamTable
{
    public static int ChassisType { get; private set; }

    public static void SetChassisType(int chassisType) => ChassisType = chassisType;
}
