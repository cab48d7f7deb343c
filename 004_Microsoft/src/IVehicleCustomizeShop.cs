/// <summary>
/// Shop contract for buying a vehicle customization, cancelling, and reading the cost.
/// </summary>
public interface IVehicleCustomizeShop
{
	void RequestBuy(PlayerController playerController, VehicleCustomizeDataBase vehicleCustomizeData);

	void RequestCancel(PlayerController playerController);

	int GetCost();
}
