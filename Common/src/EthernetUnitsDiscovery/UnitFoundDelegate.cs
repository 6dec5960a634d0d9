namespace Common.EthernetUnitsDiscovery
{
	/// <summary> Устройство обнаружено </summary>
	public delegate void UnitFoundDelegate(FoundEthernetUnit unit);
}
