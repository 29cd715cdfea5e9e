// Stand-in for an ESP32 board, a device that isn't rebuilt here. Like a board, it polls the
// program for its outputs' on/off state every few seconds, and prints each answer.
// Usage: node stubs/esp32-board.js <role id> [server, default http://127.0.0.1:5233] [seconds, default 3]
const board = process.argv[2];
const server = process.argv[3] || 'http://127.0.0.1:5233';
const seconds = Number(process.argv[4] || 3);

async function poll() {
  try {
    const response = await fetch(`${server}/api/esp/outputs?board=${board}`);
    console.log(new Date().toISOString(), response.status, await response.text());
  } catch (error) {
    console.log(new Date().toISOString(), 'error', error.message);
  }
}

poll();
setInterval(poll, seconds * 1000);
