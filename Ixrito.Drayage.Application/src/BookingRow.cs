namespace Ixrito.Drayage.Application;
