namespace DraneLix.Services
{
    public partial class InfoService : IInfoService
    {
    }
}
