using HawkNetworking;

/// <summary>
/// A player controller in a vehicle, sent as a presence flag and the network id of its object; a
/// receiver that does not know the id gets no controller.
/// </summary>
public class PlayerControllerMessage : IHawkMessage
{
    public PlayerController controller;

    public PlayerControllerMessage()
    {
    }

    public PlayerControllerMessage(PlayerController controller)
    {
        this.controller = controller;
    }

    public static implicit operator PlayerController(PlayerControllerMessage message)
    {
        return message != null ? message.controller : null;
    }

    public void Serialize(HawkNetWriter writer)
    {
        bool bHasController = controller && controller.networkObject != null;
        writer.Write(bHasController);
        if (bHasController)
        {
            writer.Write(controller.networkObject.GetNetworkID());
        }
    }

    public void Deserialize(HawkNetReader reader)
    {
        controller = null;
        if (reader.ReadBoolean())
        {
            controller = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());
        }
    }
}
