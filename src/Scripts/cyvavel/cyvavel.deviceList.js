// cyvavel.deviceList.js
