placeholder: the X-Plane plugin binary is built for X-Plane with its SDK and is not in this repository
