using System.Threading.Tasks;
using System.Windows.Input;

namespace PrisaRo
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }
}
