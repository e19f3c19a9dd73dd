/*
 * A plain holder of public fields: a centerline, a message enclosure, message text that starts
 * empty, and a category that defaults to Pipeline.
 */
namespace Autodesk.ProcessPower.P3dProjectParts
{
  public class RefDimSettings
  {
    public RefCenterline m_centerline;
    public MessageEnclosure m_enclosure;
    public string m_message = string.Empty;
    public RefCategory m_category = RefCategory.Pipeline;
  }
}
