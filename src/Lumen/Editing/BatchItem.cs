namespace Lumen;
