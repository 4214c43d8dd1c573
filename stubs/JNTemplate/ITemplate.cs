// Stand-in for the JinianNet.JNTemplate library (not served here): a template with variables that renders to text.
namespace JinianNet.JNTemplate;

public interface ITemplate
{
    void Set(string key, object value);

    string Render();
}
