// WelcomeWindow imports this namespace; nothing in it is used yet.
namespace BelleTia.Engine.Regions { }
