// Stand-in for the JinianNet.JNTemplate library (not served here): the entry point creating templates.
namespace JinianNet.JNTemplate;

public static class Engine
{
    public static ITemplate CreateTemplate(string text) => new Template(text);
}
