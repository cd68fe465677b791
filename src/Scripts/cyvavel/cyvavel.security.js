// cyvavel.security.js
