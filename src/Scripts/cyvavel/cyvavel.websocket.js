// cyvavel.websocket.js
