// Stand-in for the window script; there is no browser here.
console.log("The FORGE 3D window would open now.");
