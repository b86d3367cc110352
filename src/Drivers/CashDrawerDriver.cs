/*
 * Runs commands against a cash drawer: Test and Status report success without touching the
 * hardware, Open sends the ESC/POS drawer-open bytes over the injected transport to the device's
 * connection path, and any other action gets an error. Exceptions raised inside the switch become
 * a failed response carrying the command's correlation id.
 */
using System.Threading.Tasks;
using DBModel.DTO;
using DBModel.Enums;

namespace HardwareShared.Drivers
{
    public class CashDrawerDriver : IHardwareDeviceDriver
    {
        private readonly IRawHardwareTransport transport;

        public HardwareDeviceType DeviceType => HardwareDeviceType.CashDrawer;

        public CashDrawerDriver(IRawHardwareTransport transport) => this.transport = transport;

        public async Task<HardwareResponseDTO> ExecuteAsync(DBModel.HardwareDeviceDTO device, HardwareCommandDTO cmd)
        {
            var resp = new HardwareResponseDTO { CorrelationId = cmd.CorrelationId };
            try
            {
                switch (cmd.Action)
                {
                    case HardwareActionType.Test:
                    case HardwareActionType.Status:
                        resp.Success = true;
                        break;
                    case HardwareActionType.Open:
                        resp.Success = await transport.SendAsync(device.ConnectionPath, EscPosCommands.DrawerOpen);
                        // When SendAsync returns false, this fixed error text is used; a thrown
                        // exception instead reports its own message through the catch below.
                        if (!resp.Success) resp.Error = "Drawer command failed";
                        break;
                    default:
                        resp.Error = $"Unsupported action {cmd.Action} for cash drawer";
                        break;
                }
            }
            catch (System.Exception ex)
            {
                resp.Success = false;
                resp.Error = ex.Message;
            }
            return resp;
        }
    }
}
