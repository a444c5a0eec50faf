// Stand-in for the task library that the Parse SDK for Unity brings (namespace System.Threading.UnityTasks):
// the framework's own tasks do the work.
global using System.Threading.Tasks;

namespace System.Threading.UnityTasks { }
