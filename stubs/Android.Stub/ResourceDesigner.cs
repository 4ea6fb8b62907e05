// Device stand-in (stubs/Android.Stub): the base classes the Android build generates for each
// project's Resource.Designer.cs (app head: ResourceConstant, library: Resource). The stand-in
// device has no Android resources, so they hold no ids.
namespace _Microsoft.Android.Resource.Designer;

public class ResourceConstant
{
}

public class Resource
{
}
