-- On a bombsite with work there: the mount key plants or defuses instead of mounting.
return {}
