// Stand-in for the contracts of the FLI server (the maker's separate program): the calls a driver
// makes on the server, and the calls the server makes on a driver.
namespace FLI.Server.Contracts
{
    public enum AscomDriver
    {
        FilterWheel
    }

    public interface IFliCallback
    {
        void ConnectFilterWheel(bool connected);
        void SetFilterWheelAvailable(bool available);
        void SetFilterWheelNames(string[] names);
        void SetFilterWheelPos(int position);
    }

    public interface IFliDriver
    {
        AscomDriver GetClientType();
        void InitializeClient();
    }

    public interface IAscomFilterWheelDriver : IFliDriver
    {
    }
}
