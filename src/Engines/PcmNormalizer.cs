namespace PishuVsluh.Engines;
