using System.Windows;
using GarbeTra.Services;

namespace GarbeTra;

public partial class App : Application
{
    public static ServiceProvider Services { get; } = new();
}
