// Error codes (Message.Error) of the settings pages, named after their help topic.
namespace TorroNix.Config
{
    internal static class HelpTopic
    {
        public const int AuthConfig = 120;
    }
}
